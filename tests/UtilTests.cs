/*
 * Exercises the Util helper library and its extension methods against the in-memory service. It
 * covers typed reads across target, post and pre images, change and equality rules, retrieval
 * helpers with their exactly-one and paging rules, and labels read from metadata. It also covers
 * URL builders, deactivation, sharing, numbering, e-mail with attachments, formatting and supplier
 * document types. Contacts seeds records c1 to cN whose first names alternate between odd and
 * even.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FakeXrmEasy.Extensions;
using FakeXrmEasy.Plugins;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Talvotra.Dordavex.CrmSolution.Plugins.Tools;
using Xunit;

namespace Talvotra.Dordavex.CrmSolution.Plugins.Tests
{
    /// <summary>
    /// The helper library's purposes, on the in-memory CRM's organization service.
    /// </summary>
    public class UtilTests : CrmTest
    {
        private Entity[] Contacts(int count)
        {
            // For count 5 the last names are c1 to c5, with three odd and two even first names.
            // Several query tests rely on these counts.
            var contacts = Enumerable.Range(1, count).Select(i => new Entity("contact", Guid.NewGuid()) { ["lastname"] = "c" + i, ["firstname"] = i % 2 == 0 ? "even" : "odd" }).ToArray();
            context.Initialize(contacts);
            return contacts;
        }

        [Fact]
        public void TypedReadsTakeTheFirstEntityHoldingTheKeyAndUnwrapAliases()
        {
            // The target holds new_count explicitly as null. The expected null, rather than 5,
            // shows that the first entity containing the key wins even when its value is null.
            var target = new Entity("lead") { ["new_count"] = null };
            var post = new Entity("lead") { ["new_count"] = 5, ["new_sum"] = new Money(1.5m), ["new_flag"] = true };
            var pre = new Entity("lead") { ["new_count"] = 4, ["new_name"] = new AliasedValue("lead", "new_name", "книга") };

            Assert.Null(Util.GetIntAttributeValue(target, post, pre, "new_count"));
            // A null target is skipped, so the post image's 5 is returned.
            Assert.Equal(5, Util.GetIntAttributeValue(null, post, pre, "new_count"));
            Assert.Equal(1.5m, Util.GetMoneyAttributeValue(target, post, pre, "new_sum"));
            Assert.True(Util.GetBoolAttributeValue(target, post, pre, "new_flag"));
            // The aliased value is unwrapped, and a missing attribute reads as an empty string.
            Assert.Equal("книга", pre.GetStringAttributeValue("new_name"));
            Assert.Equal("", pre.GetStringAttributeValue("new_missing"));
            Assert.Equal("книга", pre.GetAliasedValueAttributeValue("new_name").Value);
            // A plain value that is not an AliasedValue yields null.
            Assert.Null(post.GetAliasedValueAttributeValue("new_count"));
        }

        [Fact]
        public void ChangeAndEqualityRules()
        {
            var before = new Entity("lead") { ["s"] = null, ["o"] = new OptionSetValue(1), ["g"] = Guid.Empty, ["r"] = new EntityReference("team", Guid.Empty), ["x"] = new object() };
            var after = new Entity("lead") { ["s"] = "", ["o"] = new OptionSetValue(2), ["g"] = Guid.Empty, ["r"] = new EntityReference("systemuser", Guid.Empty), ["x"] = new object() };

            // null and "" count as the same string, so nothing has changed.
            Assert.False(Util.ChangedStringAttributeValue(before, after, "s"));
            Assert.True(before.ChangedOptionSetAttributeValue(after, "o"));
            Assert.True(Util.ChangedAllTypesAttributeValue(before, after, "o"));
            Assert.True(Util.ChangedAllTypesAttributeValue(before, after, "g"));
            Assert.False(Util.ChangedAllTypesAttributeValue(before, after, "r"));
            // A key absent from both entities counts as unchanged, and a value of an unsupported
            // type makes ChangedAllTypesAttributeValue throw a plain Exception.
            Assert.False(Util.ChangedAllTypesAttributeValue(before, after, "missing"));
            Assert.Throws<Exception>(() => Util.ChangedAllTypesAttributeValue(before, after, "x"));

            // EqualsString treats null and "" alike but is case-sensitive. EqualsAllTypes compares
            // Money by amount, so 2 and 2.00 match.
            Assert.True(Util.EqualsString(null, ""));
            Assert.False(Util.EqualsString("a", "A"));
            Assert.True(Util.EqualsAllTypes(new Money(2m), new Money(2.00m)));
            Assert.False(Util.EqualsAllTypes(1, null));
            Assert.Throws<Exception>(() => Util.EqualsAllTypes(new object(), new object()));
        }

        [Fact]
        public void RetrieveCustomWantsExactlyOneRecordAndFiltersActivitiesOnActivityId()
        {
            var contact = Contacts(1)[0];
            var activityId = Guid.NewGuid();
            // The task's own id differs from activityId, so finding it by activityId shows that
            // activities are filtered on that column.
            context.AddEntity(new Entity("task", Guid.NewGuid()) { ["activityid"] = activityId, ["subject"] = "позвонить" });

            Assert.Equal("c1", service.Retrieve_Custom(contact.ToEntityReference(), new ColumnSet("lastname"))["lastname"]);
            Assert.Equal("позвонить", service.Retrieve_Custom("task", activityId, new ColumnSet("subject"))["subject"]);
            // Retrieve_Custom throws a plain Exception, and the message starts with the entity
            // name in brackets.
            Assert.StartsWith("Не найдено записи [contact]", Assert.Throws<Exception>(() => service.Retrieve_Custom("contact", Guid.NewGuid(), new ColumnSet())).Message);

            context.AddEntity(new Entity("task", Guid.NewGuid()) { ["activityid"] = activityId });
            // A second task with the same activityid makes the match ambiguous, which fails too.
            Assert.StartsWith("Найдено более одной записи [task]", Assert.Throws<Exception>(() => service.Retrieve_Custom("task", activityId, new ColumnSet())).Message);
        }

        [Fact]
        public void RetrieveMultipleCustomJoinsEveryPageAndReadsFetchXml()
        {
            Contacts(5);
            var query = new QueryExpression("contact") { ColumnSet = new ColumnSet("lastname"), PageInfo = new PagingInfo { Count = 2, PageNumber = 1 } };

            // With pages of 2 over 5 contacts, the helper must follow three pages to return all
            // five.
            Assert.Equal(5, service.RetrieveMultiple_Custom(query).Length);
            // The FetchXML filter keeps c1, c3 and c5.
            Assert.Equal(3, service.RetrieveMultiple_Custom("<fetch><entity name='contact'><attribute name='lastname'/><filter><condition attribute='firstname' operator='eq' value='odd'/></filter></entity></fetch>").Length);
        }

        [Fact]
        public void QueryByAttributeFiltersOnlyOnMatchingListsAndTopGivesOnePage()
        {
            Contacts(5);

            // One name with one value filters, leaving the two even contacts.
            Assert.Equal(2, service.QueryByAttribute("contact", null, new[] { "firstname" }, new object[] { "even" }, null).Length);
            // Two names with only one value do not filter at all, so every contact comes back.
            Assert.Equal(5, service.QueryByAttribute("contact", null, new[] { "firstname", "lastname" }, new object[] { "even" }, null).Length);
            // This overload returns an EntityCollection. The odd contacts c1, c3 and c5 are sorted
            // descending and cut to the top 2, giving c5 and c3.
            var top = service.QueryByAttribute("contact", new ColumnSet("lastname"), new Dictionary<string, object> { ["firstname"] = "odd" }, new[] { new OrderExpression("lastname", OrderType.Descending) }, 2);
            Assert.Equal(new[] { "c5", "c3" }, top.Entities.Select(e => e["lastname"]));
        }

        [Fact]
        public void StageIsFoundByItsCode()
        {
            // The stage code is stored as text in new_number.
            var stage = new Entity("new_statuscode", Guid.NewGuid()) { ["new_number"] = "7" };
            context.Initialize(stage);

            Assert.Equal(stage.Id, service.GetStageRefByCode("7").Id);
            // An unknown code, or an empty one, gives null rather than an exception.
            Assert.Null(service.GetStageRefByCode("8"));
            Assert.Null(service.GetStageRefByCode(""));
        }

        [Fact]
        public void CheckEntityNameReadsEntityAndReferenceTargets()
        {
            var plugin = context.GetDefaultPluginContext();
            plugin.InputParameters["Target"] = new Entity("lead");
            // The Target may be an Entity or an EntityReference, and its logical name is compared
            // in both cases.
            Assert.True(Util.CheckEntityName(plugin, "lead"));
            plugin.InputParameters["Target"] = new EntityReference("lead", Guid.NewGuid());
            Assert.True(Util.CheckEntityName(plugin, "lead"));
            Assert.False(Util.CheckEntityName(plugin, "contact"));
        }

        [Fact]
        public void LabelsComeFromMetadata()
        {
            var quote = new EntityMetadata { LogicalName = "quote" };
            quote.SetAttributeCollection(new AttributeMetadata[]
            {
                new PicklistAttributeMetadata { LogicalName = "new_paper_type", OptionSet = new OptionSetMetadata(new OptionMetadataCollection { new OptionMetadata(L("Офсетная"), 100000000) }) },
                new StatusAttributeMetadata { LogicalName = "statuscode", OptionSet = new OptionSetMetadata(new OptionMetadataCollection { new StatusOptionMetadata(4, 1) { Label = L("Выиграно") } }) },
                new StateAttributeMetadata { LogicalName = "statecode", OptionSet = new OptionSetMetadata(new OptionMetadataCollection { new StateOptionMetadata { Value = 1, Label = L("Активно") } }) },
            });
            context.InitializeMetadata(quote);

            Assert.Equal("Офсетная", service.GetPickList("quote", "new_paper_type")[100000000]);
            // Each status value maps to its label paired with the state it belongs to, so status 4
            // gives its label and state 1.
            Assert.Equal(Tuple.Create("Выиграно", 1), service.GetStatuscodeList("quote")[4]);
            Assert.Equal("Активно", service.GetStatecodeList("quote")[1]);
        }

        [Fact]
        public void LinksAndServiceUrls()
        {
            var id = new Guid("8c9b2f5e-0000-4000-8000-000000000001");

            // The type code goes in etc, and the id in braces, escaped as %7B and %7D.
            Assert.Equal("http://crm:5555/org/main.aspx?etc=4&id=%7B8c9b2f5e-0000-4000-8000-000000000001%7D&pagetype=entityrecord&rof=false&extraqs=?", Util.CreateLinkForEntity("http://crm:5555", "org", 4, id).AbsoluteUri);
            Assert.Equal("http://crm/org/main.aspx?etn=lead&pagetype=entityrecord&id=%7B8c9b2f5e-0000-4000-8000-000000000001%7D&rof=false&extraqs=?", Util.CreateLinkForEntity2("http://crm/org", "lead", id).AbsoluteUri);
            // The on-premise form inserts the port after the host and the organization name as the
            // path.
            Assert.Equal("http://crm:5555/org/XRMServices/2011/Organization.svc", Util.GetServiceUrl_onpremise("http://crm", 5555, "org").AbsoluteUri);
            // The online form builds the host from the organization name and the crm4 region.
            Assert.Equal("https://org.api.crm4.dynamics.com/XrmServices/2011/Organization.svc", Util.GetServiceUrl_online("org").AbsoluteUri);
        }

        [Fact]
        public void WhoIAmIsTheCaller()
        {
            var unit = new Entity("businessunit", Guid.NewGuid());
            context.Initialize(unit);
            context.CallerProperties.BusinessUnitId = unit.ToEntityReference();

            // WhoIAm is expected to return the caller id from the context's CallerProperties.
            Assert.Equal(context.CallerProperties.CallerId.Id, service.WhoIAm());
        }

        [Fact]
        public void DeactivationSetsStateAndStatus()
        {
            var records = Contacts(3);

            service.DeactivateRecord(records[0]);
            service.DeactivateRecordWSC(records[1], 5);
            service.DeactivateRecord(records[2], 2, 6);

            var states = records.Select(r => Get("contact", r.Id)).Select(r => (r.GetAttributeValue<OptionSetValue>("statecode").Value, r.GetAttributeValue<OptionSetValue>("statuscode").Value));
            // Without arguments, deactivation gives state 1 and status 2. With one number, only
            // the status changes and the state stays 1. Two numbers set both.
            Assert.Equal(new[] { (1, 2), (1, 5), (2, 6) }, states);
        }

        [Fact]
        public void AccessIsGrantedAndRevoked()
        {
            var lead = new Entity("lead", Guid.NewGuid());
            var team = new Entity("team", Guid.NewGuid());
            context.Initialize(new[] { lead, team });
            // The caller's rights on the lead are read back through RetrievePrincipalAccessRequest
            // after each change.
            AccessRights Access() => ((RetrievePrincipalAccessResponse)service.Execute(new RetrievePrincipalAccessRequest { Principal = team.ToEntityReference(), Target = lead.ToEntityReference() })).AccessRights;

            service.GrantAccess(AccessRights.ReadAccess | AccessRights.WriteAccess, team.ToEntityReference(), lead.ToEntityReference());
            Assert.Equal(AccessRights.ReadAccess | AccessRights.WriteAccess, Access());

            service.RevokeAccess(team.ToEntityReference(), lead.ToEntityReference());
            // Revoking removes every right the grant gave.
            Assert.Equal(AccessRights.None, Access());
        }

        [Fact]
        public void GetNumberCreatesTheRowThenCountsOn()
        {
            // The first call creates a new_numeration row and returns 1, and the second call
            // counts on to 2.
            Assert.Equal(1, Util.GetNumber(service, "quote"));
            Assert.Equal(2, Util.GetNumber(service, "quote"));
            // A second key keeps its own row and starts again at 1.
            Assert.Equal(1, Util.GetNumber(service, "quote", "2026"));
            Assert.Equal(2, Util.GetNumber(service, "quote", "2026"));

            var rows = All("new_numeration").Select(r => (r.GetAttributeValue<string>("new_numberrelative"), r.GetAttributeValue<string>("new_numberabsolute")));
            // After four calls there are two rows, each holding 2 as text. The plain row has no
            // relative key.
            Assert.Equal(new[] { ((string)null, "2"), ("2026", "2") }, rows.OrderBy(r => r.Item1));
        }

        [Fact]
        public void SendEMailCreatesAndSendsTheMailWithPartiesAndAttachments()
        {
            var contact = Contacts(1)[0].ToEntityReference();
            var from = new EntityReference("systemuser", Guid.NewGuid());

            // The first overload takes recipients, senders, subject, body and a regarding record.
            // The second takes recipients as objects mixing references and raw address text, plus
            // attachments and a send flag.
            Util.SendEMail(new[] { contact }, new[] { from }, "Предложение", "Текст", contact, service);
            Util.SendEMail(new object[] { contact, "reader@example.org" }, null, service, "Письмо", null, null, new Dictionary<string, byte[]> { ["offer.pdf"] = new byte[] { 1, 2 } }, true);

            var mails = All("email").OrderBy(m => m["subject"]).ToArray();
            Assert.Equal(new[] { "Письмо", "Предложение" }, mails.Select(m => m["subject"]));
            // Both mails are expected to end with status 3.
            Assert.All(mails, m => Assert.Equal(3, m.GetAttributeValue<OptionSetValue>("statuscode").Value));
            var to = (Entity[])mails[0]["to"];
            Assert.Equal(contact.Id, to[0].GetAttributeValue<EntityReference>("partyid").Id);
            // A recipient given as text becomes a party that holds only addressused.
            Assert.Equal("reader@example.org", to[1]["addressused"]);
            Assert.Equal(from.Id, ((Entity[])mails[1]["from"])[0].GetAttributeValue<EntityReference>("partyid").Id);
            var attachment = All("activitymimeattachment").Single();
            // Each attachment is linked to its mail through objectid, and its body is the base64
            // text of the bytes.
            Assert.Equal(mails[0].Id, attachment.GetAttributeValue<EntityReference>("objectid").Id);
            Assert.Equal(Convert.ToBase64String(new byte[] { 1, 2 }), attachment["body"]);

            var error = Assert.Throws<Exception>(() => Util.SendEMail(null, null, service, "x", null, null, new Dictionary<string, byte[]> { ["a.pdf"] = null }, true));
            // Null content for an attachment fails, and the message names the step.
            Assert.StartsWith("Step (SendEmail) = 5", error.Message);
        }

        [Fact]
        public void AttachmentMimetypeFollowsTheExtension()
        {
            var expected = new Dictionary<string, string>
            {
                ["a.PDF"] = "application/pdf",
                ["a.xls"] = "application/vnd.ms-excel",
                ["a.xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                ["a.doc"] = "application/msword",
                ["a.docx"] = "application/msword",
                ["a.txt"] = null,
            };

            // The extension is matched regardless of case, .docx gets the same type as .doc, and
            // an unknown extension leaves mimetype null.
            Assert.All(expected, e => Assert.Equal(e.Value, Util.AttachFileToEmail(service, e.Key, new byte[0], Guid.NewGuid())["mimetype"]));
        }

        [Fact]
        public void DatesAndDecimalsAreFormatted()
        {
            // The ru-RU culture uses a comma as decimal separator, yet the expected decimal text
            // uses a point, so FormatedDecimalPoint does not follow the culture.
            CultureInfo.CurrentCulture = new CultureInfo("ru-RU");

            Assert.Equal("05.03.2024", ((DateTime?)new DateTime(2024, 3, 5)).FormatedRusDateTime());
            // A null date gives an empty string.
            Assert.Equal("", ((DateTime?)null).FormatedRusDateTime());
            Assert.Equal("12.5", ((decimal?)12.5m).FormatedDecimalPoint());
            Assert.Equal("0.25", ((double?)0.25).FormatedDecimalPoint());
        }

        [Fact]
        public void SupplierDocumentTypes()
        {
            // With no account, one document type is returned. The supplier flag adds a second, and
            // the full list has three.
            Assert.Single(Util.GetDocTypeList(null));
            Assert.Equal(2, Util.GetDocTypeList(new Entity("account") { ["new_suppliercargomachinery"] = true }).Length);
            Assert.Equal(3, Util.GetAllDocTypeList().Length);
        }

        [Fact]
        public void AddToDictionaryAddsToAnExistingKey()
        {
            var totals = new Dictionary<Guid, int>();
            var key = Guid.NewGuid();

            Util.AddToDictionary(totals, key, 3);
            Util.AddToDictionary(totals, key, 4);

            // The second add sums with the stored value, 3 + 4 = 7, instead of replacing it.
            Assert.Equal(7, totals[key]);
        }
    }
}
