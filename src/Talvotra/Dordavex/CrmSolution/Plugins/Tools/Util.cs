/*
 * Static helpers for CRM plugins and tools. They build organization service connections, read
 * typed attribute values from up to three entity images with fallback, and detect attribute
 * changes between two images. They also run paged queries, read option-set metadata, change record
 * state, share records, hand out sequential numbers and create and send emails. Every typed getter
 * except the AliasedValue one goes through GetAttribute, which takes the value from the first
 * entity that contains the attribute and unwraps AliasedValue. The Changed* methods pair those
 * getters with the Equals* comparers. Most query helpers end in RetrieveMultiple_Custom, which
 * follows MoreRecords by advancing the page number on the same QueryExpression and calling itself
 * again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel.Description;

using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace Talvotra.Dordavex.CrmSolution.Plugins.Tools
{
    /// <summary>
    /// Stateless apart from the connection constants, so every member can be called from any plugin
    /// or tool without setup.
    /// </summary>
    public static class Util
    {
        // Настройка подключения к CRM online        
        public const string OrgName = "exampleorg";
        public const string UserName = "crmuser@tenant.example";
        public const string Pass = "<password>";

        /// <summary>
        /// Combines the constants: the online service URI is built from OrgName, the credentials
        /// from UserName and Pass, and GetCrmService wraps both in a proxy that has proxy types
        /// enabled.
        /// </summary>
        public static OrganizationServiceProxy GetService_online()
        {
            return GetCrmService(GetServiceUrl_online(OrgName),
                GetCredentials_UsernamePassword(UserName, Pass));
        }

        public static Uri GetServiceUrl_onpremise(string serverName,  int port, string organizationName)
        {
            // serverName must already carry the scheme, because the format only appends
            // ":port/organization/..." to it. A bare host name produces a string that new Uri
            // rejects as relative and throws UriFormatException.
            return new Uri(String.Format("{0}:{1}/{2}/XRMServices/2011/Organization.svc", serverName, port, organizationName));
        }

        public static Uri GetServiceUrl_online(string organizationName)
        {
            // organizationName becomes the first label of a fixed online host name, so only
            // organizations served by that host can be reached through this helper.
            return new Uri(String.Format("https://{0}.api.crm4.dynamics.com/XrmServices/2011/Organization.svc", organizationName));
        }



        public static void AddToDictionary(Dictionary<Guid, int> dic, Guid key, int value)
        {
            // Accumulates instead of overwriting. If key already maps to 3, adding 2 leaves 5. A
            // new key is stored with the value itself. A null dictionary throws.
            if (dic.ContainsKey(key))
            {
                dic[key] += value;
            }
            else
            {
                dic.Add(key, value);
            }
        }



        public static bool CheckEntityName(IPluginExecutionContext context, string entityName)
        {
            // The && checks bind tighter than ||, so this is true when Target is either an Entity
            // or an EntityReference whose LogicalName equals entityName. The context must carry a
            // "Target" input parameter.
            return context.InputParameters["Target"] is Entity && ((Entity)context.InputParameters["Target"]).LogicalName == entityName
                || context.InputParameters["Target"] is EntityReference && ((EntityReference)context.InputParameters["Target"]).LogicalName == entityName;
        }

        /// <summary>
        /// Looks up the attribute in priority order target1, target2, target3, skipping null
        /// entities. Because of the else-if chain, the first entity that contains the key wins even
        /// when its value is null. If target1 holds the attribute as null and target2 holds 5, the
        /// result is null.
        /// </summary>
        public static Object GetAttribute(Entity target1, Entity target2, Entity target3, string attributeName)
        {
            Object value = null;

            if (target1 != null && target1.Contains(attributeName)) value = target1[attributeName];
            else if (target2 != null && target2.Contains(attributeName)) value = target2[attributeName];
            else if (target3 != null && target3.Contains(attributeName)) value = target3[attributeName];

            // Columns from linked entities come back wrapped in AliasedValue, so the inner value
            // is returned and callers can cast to the real type as for a plain column.
            if (value == null) return null;
            else if (value is AliasedValue) return (value as AliasedValue).Value;
            else return value;
        }



        /// <summary>
        /// Single-entity form used by the extension-style getters and by the Changed* comparisons.
        /// </summary>
        public static Object GetAttribute(this Entity target1, string attributeName)
        {
            return GetAttribute(target1, null, null, attributeName);
        }

        public static decimal? GetMoneyAttributeValue(Entity target1, Entity target2, Entity target3, string attributeName)
        {
            var value = GetAttribute(target1, target2, target3, attributeName);

            if (value != null)
            {
                // The cast assumes a Money value and throws InvalidCastException for any other
                // non-null type.
                return ((Money)value).Value;
            }

            return null;
        }

        public static decimal? GetMoneyAttributeValue(this Entity target, string attributeName)
        {
            return GetMoneyAttributeValue(target, null, null, attributeName);
        }

        public static decimal? GetDecimalAttributeValue(Entity target1, Entity target2, Entity target3, string attributeName)
        {
            var value = GetAttribute(target1, target2, target3, attributeName);

            // Unboxing needs the boxed value to be exactly decimal. A boxed int or double throws
            // InvalidCastException instead of converting.
            if (value != null) return (decimal)value;

            return null;
        }

        public static decimal? GetDecimalAttributeValue(this Entity target, string attributeName)
        {
            return GetDecimalAttributeValue(target, null, null, attributeName);
        }

        public static bool? GetBoolAttributeValue(Entity target1, Entity target2, Entity target3, string attributeName)
        {
            var value = GetAttribute(target1, target2, target3, attributeName);

            // Same unboxing rule: only a boxed bool succeeds.
            if (value != null) return (bool)value;

            return null;
        }

        public static bool? GetBoolAttributeValue(this Entity target, string attributeName)
        {
            return GetBoolAttributeValue(target, null, null, attributeName);
        }

        public static int? GetIntAttributeValue(Entity target1, Entity target2, Entity target3, string attributeName)
        {
            var value = GetAttribute(target1, target2, target3, attributeName);

            // Only a boxed int unboxes here. Whole-number attributes of other CLR types throw.
            if (value != null) return (int)value;

            return null;
        }

        public static int? GetIntAttributeValue(this Entity target, string attributeName)
        {
            return GetIntAttributeValue(target, null, null, attributeName);
        }

        public static EntityReference GetEntityReferenceAttributeValue(Entity target1, Entity target2, Entity target3, string attributeName)
        {
            var value = GetAttribute(target1, target2, target3, attributeName);

            // Unlike the other getters, 'as' yields null for a value of the wrong type instead of
            // throwing.
            if (value != null) return value as EntityReference;

            return null;
        }

        public static EntityReference GetEntityReferenceAttributeValue(this Entity target, string attributeName)
        {
            return GetEntityReferenceAttributeValue(target, null, null, attributeName);
        }

        /// <summary>
        /// Uses the same lookup order as GetAttribute but does not unwrap, so callers can still
        /// read AttributeLogicalName or EntityLogicalName from the wrapper.
        /// </summary>
        public static AliasedValue GetAliasedValueAttributeValue(Entity target1, Entity target2, Entity target3, string attributeName)
        {
            Object value = null;

            if (target1 != null && target1.Contains(attributeName)) value = target1[attributeName];
            else if (target2 != null && target2.Contains(attributeName)) value = target2[attributeName];
            else if (target3 != null && target3.Contains(attributeName)) value = target3[attributeName];

            // A plain, non-aliased value gives null here, just like a missing attribute.
            if (value == null) return null;
            else if (value is AliasedValue) return value as AliasedValue;
            else return null;
        }

        public static AliasedValue GetAliasedValueAttributeValue(this Entity target, string attributeName)
        {
            return GetAliasedValueAttributeValue(target, null, null, attributeName);
        }

        public static int? GetOptionSetAttributeValue(Entity target1, Entity target2, Entity target3, string attributeName)
        {
            var value = GetAttribute(target1, target2, target3, attributeName);

            // Returns the option's integer value. The label has to be looked up separately, for
            // example through GetPickList.
            if (value != null) return ((OptionSetValue)value).Value;

            return null;
        }

        public static int? GetOptionSetAttributeValue(this Entity target, string attributeName)
        {
            return GetOptionSetAttributeValue(target, null, null, attributeName);
        }

        public static string GetStringAttributeValue(Entity target1, Entity target2, Entity target3, string attributeName)
        {
            var value = GetAttribute(target1, target2, target3, attributeName);

            if (value != null) return (string)value;

            // A missing or null attribute yields an empty string rather than null, so callers can
            // concatenate or compare without null checks.
            return "";
        }

        public static string GetStringAttributeValue(this Entity target, string attributeName)
        {
            return GetStringAttributeValue(target, null, null, attributeName);
        }

        public static DateTime? GetDateTimeAttributeValue(Entity target1, Entity target2, Entity target3, string attributeName)
        {
            var value = GetAttribute(target1, target2, target3, attributeName);

            if (value != null) return (DateTime)value;

            return null;
        }

        public static DateTime? GetDateTimeAttributeValue(this Entity target, string attributeName)
        {
            return GetDateTimeAttributeValue(target, null, null, attributeName);
        }



        /// <summary>
        /// Decides whether an attribute differs between two images. After the null cases it
        /// dispatches on the runtime type of the value in target1, and the matching typed method
        /// then reads the attribute again through its own getter. Types outside the listed ones
        /// throw.
        /// </summary>
        public static bool ChangedAllTypesAttributeValue(Entity target1, Entity target2, string attributeName)
        {
            var value1 = GetAttribute(target1, null, null, attributeName);
            var value2 = GetAttribute(target2, null, null, attributeName);

            // Missing in both images counts as unchanged, and present in only one counts as
            // changed, whatever the type.
            if (value1 == null && value2 == null) return false;
            else if ((value1 != null && value2 == null)
                || (value1 == null && value2 != null)) return true;

            else if (value1 is int) return ChangedIntAttributeValue(target1, target2, attributeName);
            else if (value1 is string) return ChangedStringAttributeValue(target1, target2, attributeName);
            else if (value1 is OptionSetValue) return ChangedOptionSetAttributeValue(target1, target2, attributeName);
            else if (value1 is decimal) return ChangedDecimalAttributeValue(target1, target2, attributeName);
            else if (value1 is Money) return ChangedMoneyAttributeValue(target1, target2, attributeName);
            else if (value1 is bool) return ChangedBoolAttributeValue(target1, target2, attributeName);
            else if (value1 is DateTime) return ChangedDateTimeAttributeValue(target1, target2, attributeName);
            else if (value1 is EntityReference) return ChangedEntityReferenceAttributeValue(target1, target2, attributeName);
            else if (value1 is Guid) return true;
            else throw new Exception("Неизвестный тип [CompareAllTypesAttributeValue]");
        }

        public static bool ChangedIntAttributeValue(Entity target1, Entity target2, string attributeName)
        {
            // Missing attributes become null here, and EqualsInt treats two nulls as equal.
            var value1 = GetIntAttributeValue(target1, attributeName);
            var value2 = GetIntAttributeValue(target2, attributeName);

            return !EqualsInt(value1, value2);
        }

        public static bool ChangedStringAttributeValue(Entity target1, Entity target2, string attributeName)
        {
            var value1 = GetStringAttributeValue(target1, attributeName);
            var value2 = GetStringAttributeValue(target2, attributeName);

            // The string getter turns missing into "" and EqualsString treats null and "" alike,
            // so a field going from empty to absent is not reported as changed.
            return !EqualsString(value1, value2);
        }

        public static bool ChangedOptionSetAttributeValue(this Entity target1, Entity target2, string attributeName)
        {
            var value1 = GetOptionSetAttributeValue(target1, attributeName);
            var value2 = GetOptionSetAttributeValue(target2, attributeName);

            // Compares only the integer option values, so two OptionSetValue instances with the
            // same number count as unchanged.
            return !EqualsInt(value1, value2);
        }

        public static bool ChangedDecimalAttributeValue(Entity target1, Entity target2, string attributeName)
        {
            var value1 = GetDecimalAttributeValue(target1, attributeName);
            var value2 = GetDecimalAttributeValue(target2, attributeName);

            return !EqualsDecimal(value1, value2);
        }

        public static bool ChangedMoneyAttributeValue(Entity target1, Entity target2, string attributeName)
        {
            var value1 = GetMoneyAttributeValue(target1, attributeName);
            var value2 = GetMoneyAttributeValue(target2, attributeName);

            // Money attributes are compared by their decimal amounts, read through
            // GetMoneyAttributeValue.
            return !EqualsDecimal(value1, value2);
        }

        public static bool ChangedBoolAttributeValue(Entity target1, Entity target2, string attributeName)
        {
            var value1 = GetBoolAttributeValue(target1, attributeName);
            var value2 = GetBoolAttributeValue(target2, attributeName);

            return !EqualsBool(value1, value2);
        }

        public static bool ChangedDateTimeAttributeValue(Entity target1, Entity target2, string attributeName)
        {
            var value1 = GetDateTimeAttributeValue(target1, attributeName);
            var value2 = GetDateTimeAttributeValue(target2, attributeName);

            // DateTime.Equals compares ticks only, so two values with the same ticks but different
            // Kind count as equal.
            return !EqualsDateTime(value1, value2);
        }

        public static bool ChangedEntityReferenceAttributeValue(Entity target1, Entity target2, string attributeName)
        {
            var value1 = GetEntityReferenceAttributeValue(target1, attributeName);
            var value2 = GetEntityReferenceAttributeValue(target2, attributeName);

            return !EqualsEntityReference(value1, value2);
        }

        /// <summary>
        /// Compares two raw attribute values by the type of value1. value2 is cast to that same
        /// type, so a pair of different types, such as a boxed int and a boxed long, throws
        /// InvalidCastException.
        /// </summary>
        public static bool EqualsAllTypes(object value1, object value2)
        {
            // Both null is equal and exactly one null is unequal, before any type-specific
            // comparison runs.
            if (value1 == null && value2 == null) return true;
            else if ((value1 != null && value2 == null)
                || (value1 == null && value2 != null)) return false;

            else if (value1 is int) return EqualsInt((int)value1, (int)value2);
            else if (value1 is string) return EqualsString((string)value1, (string)value2);
            else if (value1 is OptionSetValue) return EqualsOptionSet((OptionSetValue)value1, (OptionSetValue)value2);
            else if (value1 is decimal) return EqualsDecimal((decimal)value1, (decimal)value2);
            else if (value1 is Money) return EqualsMoney((Money)value1, (Money)value2);
            else if (value1 is bool) return EqualsBool((bool)value1, (bool)value2);
            else if (value1 is DateTime) return EqualsDateTime((DateTime)value1, (DateTime)value2);
            else if (value1 is EntityReference) return EqualsEntityReference((EntityReference)value1, (EntityReference)value2);
            else if (value1 is Guid) return true;
            else throw new Exception("Неизвестный тип [EqualsAllTypes]");
        }

        /// <summary>
        /// The nullable comparers follow one pattern: two missing values are equal, one missing
        /// value is unequal, and otherwise the underlying values are compared.
        /// </summary>
        public static bool EqualsInt(int? value1, int? value2)
        {
            if (!value1.HasValue && !value2.HasValue) return true;
            else if (value1.HasValue && !value2.HasValue
                || !value1.HasValue && value2.HasValue) return false;

            return value1.Value.Equals(value2.Value);
        }

        /// <summary>
        /// Null and empty count as the same value. Non-empty strings are compared ordinally and
        /// case-sensitively, so "Abc" and "abc" differ.
        /// </summary>
        public static bool EqualsString(string value1, string value2)
        {
            if (String.IsNullOrEmpty(value1) && String.IsNullOrEmpty(value2)) return true;
            else if ((!String.IsNullOrEmpty(value1) && String.IsNullOrEmpty(value2))
                || (String.IsNullOrEmpty(value1) && !String.IsNullOrEmpty(value2))) return false;

            return value1.Equals(value2);
        }

        public static bool EqualsOptionSet(OptionSetValue value1, OptionSetValue value2)
        {
            if (value1 == null && value2 == null) return true;
            else if ((value1 != null && value2 == null)
                || (value1 == null && value2 != null)) return false;

            // Only the integer Value is compared.
            return value1.Value.Equals(value2.Value);
        }

        public static bool EqualsDecimal(decimal? value1, decimal? value2)
        {
            if (!value1.HasValue && !value2.HasValue) return true;
            else if (value1.HasValue && !value2.HasValue
                || !value1.HasValue && value2.HasValue) return false;

            return value1.Value.Equals(value2.Value);
        }

        public static bool EqualsMoney(Money value1, Money value2)
        {
            if (value1 == null && value2 == null) return true;
            else if ((value1 != null && value2 == null)
                || (value1 == null && value2 != null)) return false;

            // Only the decimal amount of each Money is compared.
            return value1.Value.Equals(value2.Value);
        }

        public static bool EqualsBool(bool? value1, bool? value2)
        {
            if (!value1.HasValue && !value2.HasValue) return true;
            else if (value1.HasValue && !value2.HasValue
                || !value1.HasValue && value2.HasValue) return false;

            return value1.Value.Equals(value2.Value);
        }

        public static bool EqualsDateTime(DateTime? value1, DateTime? value2)
        {
            if (!value1.HasValue && !value2.HasValue) return true;
            else if (value1.HasValue && !value2.HasValue
                || !value1.HasValue && value2.HasValue) return false;

            return value1.Value.Equals(value2.Value);
        }

        public static bool EqualsEntityReference(EntityReference value1, EntityReference value2)
        {
            if (value1 == null && value2 == null) return true;
            else if ((value1 != null && value2 == null)
                || (value1 == null && value2 != null)) return false;

            // References are equal when their Ids match. LogicalName and Name are not compared.
            return value1.Id.Equals(value2.Id);
        }




        public static Entity Retrieve_Custom(this IOrganizationService service, EntityReference entityRef, ColumnSet columns)
        {
            return Retrieve_Custom(service, entityRef.LogicalName, entityRef.Id, columns);
        }

        /// <summary>
        /// Fetches one record by primary key through the paging helper. It asks for a single-row
        /// page with NoLock and an AND filter on the key column. It throws when nothing matches and
        /// when more than one row comes back, so a returned entity is always the single match.
        /// </summary>
        public static Entity Retrieve_Custom(this IOrganizationService service, string entityName, Guid entityId, ColumnSet columns)
        {
            var query = new QueryExpression
            {
                EntityName = entityName,
                NoLock = true,
                ColumnSet = columns,
                Criteria = new FilterExpression(LogicalOperator.And),
                PageInfo = new PagingInfo
                {
                    Count = 1,
                    PageNumber = 1,
                    ReturnTotalRecordCount = false
                }
            };                      

            // These activity entities are keyed by "activityid". Every other entity name is keyed
            // by its name plus "id", so "account" filters on "accountid".
            var actEnts = new string[] { "appointment", "phonecall", "letter", "fax", "task", "email" };
            query.Criteria.AddCondition((actEnts.Contains(entityName) ? "activityid" : entityName + "id"), ConditionOperator.Equal, entityId);

            var result = RetrieveMultiple_Custom(service, query);

            // A missing record is reported as an exception, never as null, so callers need not
            // null-check the result.
            if (result.Length == 0) throw new Exception(String.Format("Не найдено записи [{0}] с id = '{1}'", entityName, entityId));
            else if (result.Length == 1) return result[0];
            else throw new Exception(String.Format("Найдено более одной записи [{0}] с id = '{1}'", entityName, entityId));
        }

        public static Entity[] RetrieveMultiple_Custom(this IOrganizationService service, string fetch)
        {
            // Converts the FetchXML to a QueryExpression on the server, so FetchXML queries reuse
            // the same page-following loop.
            var response = (FetchXmlToQueryExpressionResponse)service.Execute(new FetchXmlToQueryExpressionRequest { FetchXml = fetch });
            return RetrieveMultiple_Custom(service, response.Query);
        }

        /// <summary>
        /// Collects every page of a query. Each call reads one page, and if MoreRecords is set it
        /// advances PageNumber and calls itself, appending the later pages after the current one.
        /// The passed query is changed in place: NoLock is forced on and PageNumber ends at the
        /// last page read.
        /// </summary>
        public static Entity[] RetrieveMultiple_Custom(this IOrganizationService service, QueryExpression query)
        {
            var result = new List<Entity>();
            query.NoLock = true;

            var entityCollection = service.RetrieveMultiple(query);
            result.AddRange(entityCollection.Entities);

            // One extra call, and one extra stack frame, is made per additional page the server
            // reports.
            if (entityCollection.MoreRecords)
            {
                query.PageInfo.PageNumber += 1;
                result.AddRange(RetrieveMultiple_Custom(service, query));
            }

            return result.ToArray();
        }



        /// <summary>
        /// Builds an AND filter of equality conditions from parallel lists. attributes
        /// ["statecode","name"] with values [0,"A"] gives statecode = 0 AND name = "A". Lists that
        /// are null or of different lengths add no filter, so every record of the entity is
        /// returned, across all pages.
        /// </summary>
        public static Entity[] QueryByAttribute(this IOrganizationService service, string entityName, ColumnSet cols, IList<string> attributes, IList<object> values, OrderExpression[] orderExpressions)
        {
            QueryExpression query = new QueryExpression(entityName);
            query.NoLock = true;

            // A null column set becomes an empty ColumnSet, so results carry their Id but no other
            // attributes.
            if (cols != null) query.ColumnSet = cols;
            else query.ColumnSet = new ColumnSet();

            if (attributes != null && values != null && attributes.Count == values.Count)
            {
                query.Criteria = new FilterExpression();
                query.Criteria.FilterOperator = LogicalOperator.And;

                for (int i = 0; i < attributes.Count; i++)
                    query.Criteria.AddCondition(attributes[i], ConditionOperator.Equal, values[i]);
            }

            if (orderExpressions != null) query.Orders.AddRange(orderExpressions);


            return RetrieveMultiple_Custom(service, query);
        }

        /// <summary>
        /// Same filtering from a dictionary, but with a single RetrieveMultiple call and no page
        /// following. Only the first page comes back, and the collection's MoreRecords tells
        /// whether more rows exist.
        /// </summary>
        public static EntityCollection QueryByAttribute(this IOrganizationService service, string entityName, ColumnSet cols, Dictionary<string, object> attributes, OrderExpression[] orderExpressions, int? top)
        {
            QueryExpression query = new QueryExpression(entityName);
            query.NoLock = true;

            if (cols != null) query.ColumnSet = cols;
            else query.ColumnSet = new ColumnSet();

            if (attributes != null)
            {
                query.Criteria = new FilterExpression();
                query.Criteria.FilterOperator = LogicalOperator.And;

                foreach (var attr in attributes)
                    query.Criteria.AddCondition(attr.Key, ConditionOperator.Equal, attr.Value);
            }

            if (orderExpressions != null) query.Orders.AddRange(orderExpressions);

            // top limits the query to page 1 with that page size. A top of 3 returns at most 3
            // rows.
            if (top != null) query.PageInfo = new PagingInfo { PageNumber = 1, Count = top.Value };

            return service.RetrieveMultiple(query);
        }



        /// <summary>
        /// Reads attribute metadata and maps each option value to its label in the calling user's
        /// language. The cast throws when the attribute is not an option-set type.
        /// </summary>
        public static Dictionary<int, string> GetPickList(this IOrganizationService service, string entityLogicalName, string fieldName)
        {
            var attRequest = new RetrieveAttributeRequest();
            attRequest.EntityLogicalName = entityLogicalName;
            attRequest.LogicalName = fieldName;

            var response = (RetrieveAttributeResponse)service.Execute(attRequest);
            var enumAttributeMetadata = (EnumAttributeMetadata)response.AttributeMetadata;
            var result = new Dictionary<int, string>();

            foreach (var option in enumAttributeMetadata.OptionSet.Options)
            {
                result.Add(option.Value.Value, option.Label.UserLocalizedLabel.Label);
            }

            return result;
        }

        /// <summary>
        /// Maps each status reason value to its label and to the state value it belongs to. Reading
        /// as if published includes customizations that have not been published yet.
        /// </summary>
        public static Dictionary<int, Tuple<string, int>> GetStatuscodeList(this IOrganizationService service, string entityLogicalName)
        {
            RetrieveAttributeRequest reqField = new RetrieveAttributeRequest();
            reqField.EntityLogicalName = entityLogicalName;
            reqField.LogicalName = "statuscode";
            reqField.RetrieveAsIfPublished = true;

            RetrieveAttributeResponse response = (RetrieveAttributeResponse)service.Execute(reqField);
            StatusAttributeMetadata statusAttributeMetadata = (StatusAttributeMetadata)response.AttributeMetadata;

            var result = new Dictionary<int, Tuple<string, int>>();
            foreach (StatusOptionMetadata opt in statusAttributeMetadata.OptionSet.Options)
            {
                result.Add(opt.Value.Value, new Tuple<string, int>(opt.Label.UserLocalizedLabel.Label, opt.State.Value));
            }

            return result;
        }

        /// <summary>
        /// Same as the status list, but for the state attribute and without the parent-state
        /// pairing.
        /// </summary>
        public static Dictionary<int, string> GetStatecodeList(this IOrganizationService service, string entityLogicalName)
        {
            RetrieveAttributeRequest reqField = new RetrieveAttributeRequest();
            reqField.EntityLogicalName = entityLogicalName;
            reqField.LogicalName = "statecode";
            reqField.RetrieveAsIfPublished = true;

            RetrieveAttributeResponse response = (RetrieveAttributeResponse)service.Execute(reqField);
            StateAttributeMetadata stateAttributeMetadata = (StateAttributeMetadata)response.AttributeMetadata;

            var result = new Dictionary<int, string>();
            foreach (StateOptionMetadata opt in stateAttributeMetadata.OptionSet.Options)
            {
                result.Add(opt.Value.Value, opt.Label.UserLocalizedLabel.Label);
            }

            return result;
        }

        

        /// <summary>
        /// Finds a new_statuscode record whose new_number equals stageCode. A null or empty code
        /// returns null without querying.
        /// </summary>
        public static EntityReference GetStageRefByCode(this IOrganizationService service, string stageCode)
        {
            EntityReference stageRef = null;
            if (!String.IsNullOrEmpty(stageCode))
            {
                var query = new QueryExpression("new_statuscode")
                {
                    Criteria = new FilterExpression
                    {
                        Conditions = {
                            new ConditionExpression 
                            {
                                AttributeName = "new_number", 
                                Operator = ConditionOperator.Equal,
                                Values = { stageCode }
                            }
                        }
                    }
                };
                var stage = service.RetrieveMultiple_Custom(query);
                // All pages are fetched but only the first row is used. With no ordering set,
                // which row comes first among several matches is left to the server.
                if (stage != null && stage.Length > 0)
                {
                    stageRef = new EntityReference(stage[0].LogicalName, stage[0].Id);
                }
            }

            return stageRef;
        }

        /// <summary>
        /// Builds a record URL from the entity type code and the id formatted with braces ("B"
        /// format). The organization segment is added only when it is not blank, and the whole
        /// string is escaped before being parsed as an absolute Uri.
        /// </summary>
        public static Uri CreateLinkForEntity(string ServerName, string OrganizationName, int objectTypeCode, Guid objectId)
        {
            if (!String.IsNullOrWhiteSpace(OrganizationName))
                ServerName = ServerName + "/" + OrganizationName;

            return new Uri(Uri.EscapeUriString(String.Format("{0}/main.aspx?etc={1}&id={2}&pagetype=entityrecord&rof=false&extraqs=?",
                ServerName, objectTypeCode, objectId.ToString("B"))), UriKind.Absolute);
        }

        /// <summary>
        /// Passes an empty organization name, so the first argument is used unchanged as the base.
        /// </summary>
        public static Uri CreateLinkForEntity2(string ServerNameWithOrgName, string objectTypeName, Guid objectId)
        {
            return CreateLinkForEntity2(ServerNameWithOrgName, "", objectTypeName, objectId);
        }

        public static Uri CreateLinkForEntity2(string ServerName, string OrganizationName, string objectTypeName, Guid objectId)
        {
            if (!String.IsNullOrWhiteSpace(OrganizationName))
                ServerName = ServerName + "/" + OrganizationName;

            // The braces around the id are written already percent-encoded as %7B and %7D, so this
            // overload builds the Uri without an escaping step.
            return new Uri(String.Format("{0}/main.aspx?etn={1}&pagetype=entityrecord&id=%7B{2}%7D&rof=false&extraqs=?",
                ServerName, objectTypeName, objectId.ToString()), UriKind.Absolute);
        }

        /// <summary>
        /// Creates a proxy with no home realm and no device credentials, so authentication relies
        /// only on the given client credentials. The caller owns the returned proxy, which is
        /// disposable.
        /// </summary>
        public static OrganizationServiceProxy GetCrmService(Uri serviceUri, ClientCredentials clientCredentials)
        {
            OrganizationServiceProxy serviceProxy = new OrganizationServiceProxy(serviceUri, null, clientCredentials, null);
            //Включение возможности интелисенса скриптов в Visual Studio
            serviceProxy.EnableProxyTypes();
            return serviceProxy;
        }

        /// <summary>
        /// The nested initializer sets UserName and Password on the credential object's existing
        /// UserName property rather than replacing it.
        /// </summary>
        public static ClientCredentials GetCredentials_UsernamePassword(string username, string password)
        {
            return new ClientCredentials
            {
                UserName = { UserName = username, Password = password }
            };
        }

        /// <summary>
        /// Returns the id of the user the service executes as, which in a plugin depends on how the
        /// service was created.
        /// </summary>
        public static Guid WhoIAm(this IOrganizationService service)
        {
            var whoAmIRequest = new WhoAmIRequest();
            var whoAmIResponse = (WhoAmIResponse)service.Execute(whoAmIRequest);
            return whoAmIResponse.UserId;
        }

        public static void DeactivateRecord(this IOrganizationService service, Entity record)
        {
            //отключаем запись
            DeactivateRecord(service, record.LogicalName, record.Id);
        }

        /// <summary>
        /// The state is fixed at 1 and only the status reason comes from the caller, so the status
        /// must be valid for that state.
        /// </summary>
        public static void DeactivateRecordWSC(this IOrganizationService service, Entity record, int statuscode)
        {
            var req = new SetStateRequest();
            req.EntityMoniker = new EntityReference(record.LogicalName, record.Id);
            req.State = new OptionSetValue(1);
            req.Status = new OptionSetValue(statuscode);

            service.Execute(req);
        }

        public static void DeactivateRecord(this IOrganizationService service, Entity record, int statecode, int statuscode)
        {
            var req = new SetStateRequest();
            req.EntityMoniker = new EntityReference(record.LogicalName, record.Id);
            req.State = new OptionSetValue(statecode);
            req.Status = new OptionSetValue(statuscode);

            service.Execute(req);
        }

        /// <summary>
        /// Sets the fixed numbers 1 and 2 without consulting metadata. Use the overload with
        /// explicit statecode and statuscode for any other pair.
        /// </summary>
        public static void DeactivateRecord(this IOrganizationService service, string recordLogicalName, Guid recordId)
        {
            var req = new SetStateRequest();
            req.EntityMoniker = new EntityReference(recordLogicalName, recordId);
            req.State = new OptionSetValue(1);
            req.Status = new OptionSetValue(2);

            service.Execute(req);
        }

        /// <summary>
        /// Formats as day.month.four-digit year with dots. A null value gives an empty string.
        /// </summary>
        public static string FormatedRusDateTime(this DateTime? dt)
        {
            if (dt.HasValue) return dt.Value.ToString("dd.MM.yyyy");
            else return "";
        }

        public static string FormatedDecimalPoint(this decimal? d)
        {
            // ToString uses the current culture, so a comma decimal separator is swapped for a
            // point: 12,5 becomes "12.5". The default format emits no group separators, so only
            // the decimal separator is affected.
            if (d.HasValue) return d.Value.ToString().Replace(",", ".");
            else return "";
        }

        public static string FormatedDecimalPoint(this double? d)
        {
            if (d.HasValue) return d.Value.ToString().Replace(",", ".");
            else return "";
        }

        //Сброс ранее сконфиругированных прав на объект
        public static void RevokeAccess(this IOrganizationService service, EntityReference principal, EntityReference target)
        {
            // Removes every right that was shared with the principal on the target record.
            var ra = new RevokeAccessRequest
            {
                Revokee = principal,
                Target = target
            };
            service.Execute(ra);
        }

        //Выдача прав на доступ к объекту
        public static void GrantAccess(this IOrganizationService service, AccessRights accessRight, EntityReference principal, EntityReference target)
        {
            // AccessMask takes a flags combination, so several rights can be granted in one
            // request.
            var ga = new GrantAccessRequest
            {
                PrincipalAccess = new PrincipalAccess
                {
                    AccessMask = accessRight,
                    Principal = principal
                },
                Target = target
            };
            service.Execute(ga);
        }

        /// <summary>
        /// Returns the next number in a counter kept as a string in new_numberabsolute on a
        /// new_numeration row. The row is found by new_name and, when given, by new_numberrelative.
        /// If the stored value is "41", it returns 42 and stores "42". If no row matches, a row is
        /// created holding "1" and 1 is returned.
        /// </summary>
        public static int GetNumber(IOrganizationService crmService, string objectName, string relativeName = null)
        {
            int number = 1;
            //захват запись из таблицы Нумераций для чтения
            QueryExpression query2 = new QueryExpression("new_numeration")
            {
                ColumnSet = new ColumnSet(),
                NoLock = true,                
                TopCount = 1
            };

            // A write to one numeration row is made before the counter is read. Inside a plugin
            // transaction, other callers that reach this write wait on that row, which keeps the
            // read-increment-update below in order.
            var numerations = crmService.RetrieveMultiple(query2);
            if (numerations.Entities.Count > 0)
            {
                var numRow = numerations[0];
                numRow["new_temp"] = DateTime.Now;
                crmService.Update(numRow);
            }

            QueryExpression query = new QueryExpression("new_numeration");
            query.ColumnSet = new ColumnSet(new string[] { "new_numberabsolute" });
            query.Criteria = new FilterExpression(LogicalOperator.And);

            query.Criteria.AddCondition("new_name", ConditionOperator.Equal, objectName);
            if (!string.IsNullOrEmpty(relativeName))
                query.Criteria.AddCondition("new_numberrelative", ConditionOperator.Equal, relativeName);

            var numbersCollection = crmService.RetrieveMultiple(query);
            if (numbersCollection.Entities.Count > 0)
            {
                var numberRow = numbersCollection.Entities[0];
                // An empty relativeName adds no condition on new_numberrelative, so the first row
                // with a matching name is used whatever its relative value.
                number = Convert.ToInt32(Util.GetStringAttributeValue(numberRow, "new_numberabsolute")) + 1;
                numberRow["new_numberabsolute"] = number.ToString();
                crmService.Update(numberRow);
            }
            else
            {
                var numberRow = new Entity("new_numeration");
                numberRow["new_name"] = objectName;
                numberRow["new_numberabsolute"] = number.ToString();
                if (!string.IsNullOrEmpty(relativeName))
                    numberRow["new_numberrelative"] = relativeName;
                crmService.Create(numberRow);
            }

            return number;
        }

        /// <summary>
        /// The to array must be non-null, because it is enumerated without a check. Each recipient
        /// becomes an activityparty pointing at a copy of the reference. The optional fields are
        /// set only when present.
        /// </summary>
        public static void SendEMail(EntityReference[] to, EntityReference[] from, string subject, string description, EntityReference regardingObject, IOrganizationService service)
        {
            var email = new Entity("email");

            //1. adding to
            var actpartylist1 = new List<Entity>();
            foreach (var cust in to)
            {
                Entity e = new Entity("activityparty");
                e["partyid"] = new EntityReference(cust.LogicalName, cust.Id);
                actpartylist1.Add(e);
            }

            email["to"] = actpartylist1.ToArray();

            //2.1 adding from if exists
            if (from != null && from.Length > 0)
            {
                var actpartylist2 = new List<Entity>();
                foreach (var cust in from)
                {
                    Entity e = new Entity("activityparty");
                    e["partyid"] = new EntityReference(cust.LogicalName, cust.Id);
                    actpartylist2.Add(e);
                }

                email["from"] = actpartylist2.ToArray();
            }

            //2.2 subject, description, regarding
            if (regardingObject != null)
                email["regardingobjectid"] = regardingObject;

            if (!String.IsNullOrEmpty(subject))
                email["subject"] = subject;

            if (!String.IsNullOrEmpty(description))
                email["description"] = description;

            //3 creating email
            email.Id = service.Create(email);


            //4 sending email
            var sendEmailreq = new SendEmailRequest
            {
                EmailId = email.Id,
                TrackingToken = "",
                IssueSend = true
            };

            // The email record is created first because SendEmailRequest needs its id. IssueSend
            // set to true asks the server to actually send it.
            service.Execute(sendEmailreq);

        }

        /// <summary>
        /// Builds, but does not save, an attachment entity linked to the email. The caller must
        /// Create it. The file bytes are stored Base64-encoded in body. fileName must not be null,
        /// because the extension is lowercased directly.
        /// </summary>
        public static Entity AttachFileToEmail(IOrganizationService service, string fileName, byte[] byteData, Guid emailId)
        {
            //encoding file attachment
            var encodedFileData = Convert.ToBase64String(byteData);

            //determining mimetype
            var extension = Path.GetExtension(fileName).ToLower();
            string mimetype = null;

            // The extension is lowercased first, so ".PDF" matches the ".pdf" case. Extensions not
            // listed leave mimetype null.
            switch (extension)
            {
                case ".pdf":
                    mimetype = "application/pdf";
                    break;

                case ".xls":
                    mimetype = "application/vnd.ms-excel";
                    break;

                case ".xlsx":
                    mimetype = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                    break;

                case ".doc":
                    mimetype = "application/msword";
                    break;

                case ".docx":
                    mimetype = "application/msword";
                    break;
            }

            //preparing attachment
            var attachment = new Entity("activitymimeattachment");
            attachment["filename"] = fileName;
            attachment["mimetype"] = mimetype;
            attachment["subject"] = "test";
            attachment["body"] = encodedFileData;
            attachment["objectid"] = new EntityReference("email", emailId);
            attachment["objecttypecode"] = 4202;      //email type

            return attachment;
        }

        /// <summary>
        /// Extended email sender. to entries may be EntityReferences, set as partyid, or strings,
        /// set as addressused. Attachments are created after the email record exists.
        /// SendEmailRequest runs only when sendMail is true, so otherwise the record is left
        /// unsent.
        /// </summary>
        public static void SendEMail(Object[] to, EntityReference[] from, IOrganizationService service, string subject, string description, EntityReference regardingObject, Dictionary<string, byte[]> attaches, bool sendMail)
        {
            // step holds the last stage reached, so the wrapped exception tells where processing
            // stopped.
            string step = "0";

            try
            {
                step = "1";

                //base email
                var email = new Entity("email");

                //1. adding to 
                if (to != null)
                {
                    var lstTo = new List<Entity>();
                    foreach (var cust in to)
                    {
                        Entity e = new Entity("activityparty");
                        // An entry that is neither an EntityReference nor a string still adds an
                        // activityparty, but with no attribute set.
                        if (cust is EntityReference)
                            e["partyid"] = cust as EntityReference;
                        else if (cust is string)
                            e["addressused"] = cust as string;

                        lstTo.Add(e);
                    }

                    email["to"] = lstTo.ToArray();
                }

                //2.2 adding from if exists
                if (from != null && from.Length > 0)
                {
                    var lstFrom = new List<Entity>();
                    foreach (var cust in from)
                    {
                        Entity e = new Entity("activityparty");
                        e["partyid"] = new EntityReference(cust.LogicalName, cust.Id);
                        lstFrom.Add(e);
                    }

                    email["from"] = lstFrom.ToArray();
                }

                step = "2";

                //2.1 subject, description, regarding
                email["directioncode"] = true;

                if (!String.IsNullOrEmpty(subject))
                    email["subject"] = subject;

                if (!String.IsNullOrEmpty(description))
                    email["description"] = description;

                step = "3";

                // Set unconditionally, so a null regardingObject is written as an explicit null.
                email["regardingobjectid"] = regardingObject;

                step = "4";

                //3.1 creating email
                var emailId = service.Create(email);

                step = "5";

                //5. adding attaches
                if (attaches != null)
                {
                    // Keys and Values of an unmodified Dictionary enumerate in matching order, so
                    // the i-th key pairs with the i-th byte array.
                    for (int i = 0; i < attaches.Count; i++)
                    {
                        service.Create(
                            Util.AttachFileToEmail(service,
                            attaches.Keys.ElementAt(i),
                            attaches.Values.ElementAt(i),
                            emailId));
                    }
                }

                //4 sending email
                if (sendMail)
                {
                    var sendEmailreq = new SendEmailRequest
                    {
                        EmailId = emailId,
                        IssueSend = true,
                        TrackingToken = ""
                    };

                    step = "6";
                    service.Execute(sendEmailreq);
                }
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a new Exception whose message holds the step and the
                // full text of the original exception.
                throw new Exception(String.Format("Step (SendEmail) = {0}{1}Ошибка: {2}", step, Environment.NewLine, ex.ToString()));
            }
        }



        /// <summary>
        /// Required document types for a supplier. Two types are returned when
        /// new_suppliercargomachinery is true, and one otherwise. A null entity, or a flag that is
        /// missing or null, takes the single-type branch.
        /// </summary>
        public static string[] GetDocTypeList(Entity supplierEntity)
        {
            if (supplierEntity != null && (Util.GetBoolAttributeValue(supplierEntity, "new_suppliercargomachinery") ?? false))
            {
                return new string[] { 
                "Заключение УОБ по поставщику", 
                "Заключение ЮУ по поставщику" 
            };
            }
            else
            {
                return new string[] {
                "Заключение УОБ по поставщику"
            };
            }
        }

        /// <summary>
        /// The full set of three document type names, a superset of both lists GetDocTypeList can
        /// return.
        /// </summary>
        public static string[] GetAllDocTypeList()
        {
            return new string[] {
                "Заключение УОБ по поставщику", 
                "Заключение ЮУ по поставщику",
                "Рейтинг поставщика"
            };
        }



    }
}
