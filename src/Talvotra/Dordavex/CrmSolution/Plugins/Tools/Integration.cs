/*
 * Moves data between the CRM organization service and an external document system. CreateLead
 * stores a new lead owned by the CallcenterTeam value from CrmSettings. ExportQuote builds a
 * commercial-offer document for a quote and attaches it to the quote as a note. The export first
 * runs CreateXMLForQuote, which gathers quote, contact, opportunity and line data into Macro
 * elements. It then runs GenerateQuoteDoc, which passes that XML through temporary files to a
 * named script and reads back the result. Both public methods report failure through a bool and an
 * out error text that names the stage held in step, instead of throwing.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Services.Protocols;
using System.Xml.Linq;

namespace Talvotra.Dordavex.CrmSolution.Plugins.Tools
{
    public static class Integration
    {
        /// <summary>
        /// Fills a lead from the arguments and creates it. On success it returns true with an empty
        /// error. On failure it returns false with a message that names the stage reached and
        /// appends each inner exception. Null arguments are set on the entity as given.
        /// </summary>
        public static bool CreateLead(string firstName, string lastName, string phone, string email, string url, string campaign, out string error)
        {
            var step = "заполнение сущности";
            var lead = new Entity("lead");
            lead["firstname"] = firstName;
            lead["lastname"] = lastName;
            lead["mobilephone"] = phone;
            lead["emailaddress1"] = email;
            lead["websiteurl"] = url;
            lead["subject"] = campaign;

            step = "создание сервиса";
            using (var service = Util.GetService_online())
            {
                // The try block begins after the service is obtained, so an exception from
                // GetService_online reaches the caller instead of the out error.
                try
                {
                    step = "получение настроек";
                    var settings = new CrmSettings(service);
                    // The owner is set before Create, so the lead is created already assigned to
                    // the CallcenterTeam reference read from CrmSettings.
                    lead["ownerid"] = settings.CallcenterTeam;

                    step = "создание сущности";
                    service.Create(lead);
                    error = "";
                    return true;
                }
                catch (Exception e)
                {
                    // step still holds the last stage assigned, so the message shows whether the
                    // settings lookup or the create failed.
                    var errorMessage = $"Произошла ошибка при создании Интереса [этап '{step}']: {e.ToString()}";
                    var inner = e.InnerException;
                    // Follows the InnerException chain to its end and adds each level after a
                    // blank line; two nested causes add two sections.
                    while (inner != null)
                    {
                        errorMessage += Environment.NewLine + Environment.NewLine + $"Внутрення ошибка: {inner.ToString()}";
                        inner = inner.InnerException;
                    }

                    error = errorMessage;
                    return false;
                }
            }
        }

        /// <summary>
        /// Reads the quote and its related contact, opportunity, owner and quote lines, and turns
        /// them into a ROOT element of Macro name/value pairs. Missing fields stay as empty
        /// strings. The book fields and each product group are written only when lines of that
        /// group exist.
        /// </summary>
        private static XDocument CreateXMLForQuote(IOrganizationService service, Guid quoteId)
        {
            var quote = Util.Retrieve_Custom(service, "quote", quoteId, new ColumnSet(
                "customerid",
                "opportunityid",
                "quotenumber",
                "new_book_name",
                "new_count_of_pages",
                "new_circulation",
                "new_format_of_page",
                "new_format_of_page_other",
                "new_colourfull",
                "new_count_of_pictures",
                "new_colorfull_of_pictures",
                "new_paper_type",
                "new_paper_type_other",
                "new_book_cover",
                "new_colourfull_of_cover",
                "new_lamination_of_cover"));

            var customer = Util.GetEntityReferenceAttributeValue(quote, "customerid");
            var lastname = "";
            var firstname = "";
            var phone = "";
            var email = "";
            var gender = "";
            // Contact fields are filled only when the customer is a contact. For any other
            // customer type they stay empty.
            if (customer != null && customer.LogicalName == "contact")
            {
                var contact = Util.Retrieve_Custom(service, customer, new ColumnSet(
                    "lastname",
                    "firstname",
                    "mobilephone",
                    "emailaddress1",
                    "gendercode"));

                firstname = Util.GetStringAttributeValue(contact, "firstname");
                // lastname ends up holding the full name as last name, a space, then first name,
                // and this value feeds the full-name macro. firstname is written separately.
                lastname = $"{Util.GetStringAttributeValue(contact, "lastname")} {Util.GetStringAttributeValue(contact, "firstname")}";
                phone = Util.GetStringAttributeValue(contact, "mobilephone");
                email = Util.GetStringAttributeValue(contact, "emailaddress1");
                // An unset gender code is written as 1.
                gender = (Util.GetOptionSetAttributeValue(contact, "gendercode") ?? 1).ToString();
            }

            var opp = Util.GetEntityReferenceAttributeValue(quote, "opportunityid");
            var createdon = "";
            var ownerName = "";
            var ownerPhone = "";
            var ownerEmail = "";
            if (opp != null)
            {
                var oppRec = Util.Retrieve_Custom(service, opp, new ColumnSet(
                    "createdon",
                    "ownerid"));

                // .Value requires createdon to be present. The date is converted to the server's
                // local time before it is formatted as dd.MM.yyyy.
                createdon = Util.GetDateTimeAttributeValue(oppRec, "createdon").Value.ToLocalTime().ToString("dd.MM.yyyy");
                var owner = Util.GetEntityReferenceAttributeValue(oppRec, "ownerid");
                var ownerRec = Util.Retrieve_Custom(service, owner, new ColumnSet(
                    "lastname",
                    "firstname",
                    "mobilephone",
                    "internalemailaddress"
                    ));

                ownerName = $"{Util.GetStringAttributeValue(ownerRec, "lastname")} {Util.GetStringAttributeValue(ownerRec, "firstname")}";
                ownerPhone = Util.GetStringAttributeValue(ownerRec, "mobilephone");
                ownerEmail = Util.GetStringAttributeValue(ownerRec, "internalemailaddress");
            }

            var number = Util.GetStringAttributeValue(quote, "quotenumber");

            var name = Util.GetStringAttributeValue(quote, "new_book_name");
            var count = Util.GetIntAttributeValue(quote, "new_count_of_pages");
            var circulation = Util.GetIntAttributeValue(quote, "new_circulation");
            var format = Util.GetOptionSetAttributeValue(quote, "new_format_of_page");
            var format_other = Util.GetStringAttributeValue(quote, "new_format_of_page_other");
            var format_str = "";
            // Option 100000003 takes the free-text new_format_of_page_other value. Any other
            // option is looked up through GetPickList, indexed by the option value.
            if (format.HasValue)
                if (format == 100000003)
                    format_str = format_other;
                else
                    format_str = Util.GetPickList(service, "quote", "new_format_of_page")[format.Value];
            var colorness = Util.GetOptionSetAttributeValue(quote, "new_colourfull");
            var colorness_str = "";
            if (colorness.HasValue)
                colorness_str = Util.GetPickList(service, "quote", "new_colourfull")[colorness.Value];
            var pictureCount = Util.GetIntAttributeValue(quote, "new_count_of_pictures");
            var pictureColorness = Util.GetOptionSetAttributeValue(quote, "new_colorfull_of_pictures");
            var pictureColorness_str = "";
            if (pictureColorness.HasValue)
                pictureColorness_str = Util.GetPickList(service, "quote", "new_colorfull_of_pictures")[pictureColorness.Value];
            var paper = Util.GetOptionSetAttributeValue(quote, "new_paper_type");
            var paper_other = Util.GetStringAttributeValue(quote, "new_paper_type_other");
            var paper_str = "";
            // The same pattern as the format field: option 100000002 uses the free-text
            // new_paper_type_other value, and other options go through GetPickList.
            if (paper.HasValue)
                if (paper == 100000002)
                    paper_str = paper_other;
                else
                    paper_str = Util.GetPickList(service, "quote", "new_paper_type")[paper.Value];
            var cover = Util.GetOptionSetAttributeValue(quote, "new_book_cover");
            var cover_str = "";
            if (cover.HasValue)
                cover_str = Util.GetPickList(service, "quote", "new_book_cover")[cover.Value];
            var coverColorness = Util.GetOptionSetAttributeValue(quote, "new_colourfull_of_cover");
            var coverColorness_str = "";
            if (coverColorness.HasValue)
                coverColorness_str = Util.GetPickList(service, "quote", "new_colourfull_of_cover")[coverColorness.Value];
            var lamination = Util.GetOptionSetAttributeValue(quote, "new_lamination_of_cover");
            var lamination_str = "";
            if (lamination.HasValue)
                lamination_str = Util.GetPickList(service, "quote", "new_lamination_of_cover")[lamination.Value];

            // The declaration names windows-1251 as the encoding and sets standalone to no. The
            // ROOT element carries Version 2.0.
            XDocument doc = new XDocument(new XDeclaration("1.0", "windows-1251", "no"), null);
            XElement root = new XElement("ROOT");
            root.Add(new XAttribute("Version", "2.0"));
            doc.Add(root);

            root.Add(CreateMacroNode("Контакт_ФИО", lastname));
            root.Add(CreateMacroNode("Контакт_Мобильный_Телефон", phone));
            root.Add(CreateMacroNode("Контакт_Электронная_Почта", email));

            root.Add(CreateMacroNode("Возможная_Сделка_Дата_Создания", createdon));

            root.Add(CreateMacroNode("КодПредложения", number));

            root.Add(CreateMacroNode("Текущая_Дата", DateTime.Now.ToString("dd.MM.yyyy")));

            root.Add(CreateMacroNode("Контакт_Пол", gender));

            root.Add(CreateMacroNode("Контакт_Имя", firstname));

            root.Add(CreateMacroNode("Возможная_Ответственный_ФИО", ownerName));
            root.Add(CreateMacroNode("Возможная_Ответственный_Мобильный_Телефон", ownerPhone));
            root.Add(CreateMacroNode("Возможная_Ответственный_Основной_адрес_электронной_почты", ownerEmail));

            // Selects every line of this quote, read without shared locks because of NoLock. The
            // inner joins drop lines that have no product, or whose product has no subject. The
            // subject's description comes back under the alias subject and is read later as
            // subject.description.
            var detailsQuery = new QueryExpression
            {
                EntityName = "quotedetail",
                NoLock = true,
                ColumnSet = new ColumnSet(
                    "productid",
                    "uomid",
                    "priceperunit",
                    "quantity",
                    "manualdiscountamount",
                    "extendedamount",
                    "new_annotation"),
                Criteria = new FilterExpression
                {
                    Conditions =
                    {
                        new ConditionExpression("quoteid", ConditionOperator.Equal, quoteId)
                    }
                },
                LinkEntities =
                {
                    new LinkEntity("quotedetail", "product", "productid", "productid", JoinOperator.Inner)
                    {
                        LinkEntities =
                        {
                            new LinkEntity("product", "subject", "subjectid", "subjectid", JoinOperator.Inner){
                            EntityAlias = "subject",
                            Columns = new ColumnSet("description") }
                        }
                    }
                }
            };

            var details = Util.RetrieveMultiple_Custom(service, detailsQuery);

            // Lines are split by subject description: "1" forms the first group (РИУ in the macro
            // names) and "2" the second (УпП). Lines with any other description appear in neither
            // group.
            var riuDetails = details.Where(x => Util.GetStringAttributeValue(x, "subject.description") == "1").ToList();
            // Sums the line totals, counting a missing extendedamount as 0, then rounds to 2
            // decimals; for example, 1000.5 + 234.06 gives 1234.56.
            var RIUSum = Math.Round(riuDetails.Sum(x => Util.GetMoneyAttributeValue(x, "extendedamount") ?? 0), 2);

            // The flag macro is always written: "1" when any group-1 line exists, otherwise "0".
            root.Add(CreateMacroNode(
                "Есть_Продукты_с_темой_РИУ",
                riuDetails.Count > 0 ? "1" : "0"));

            if (riuDetails.Count > 0)
            {
                root.Add(CreateMacroNode("Название", name));
                root.Add(CreateMacroNode("Количество_страниц", count.HasValue ? count.Value.ToString() : ""));
                root.Add(CreateMacroNode("Тираж", circulation.HasValue ? circulation.Value.ToString() : ""));
                root.Add(CreateMacroNode("Формат", format_str));
                root.Add(CreateMacroNode("Блок", colorness_str));
                root.Add(CreateMacroNode("Количествово_иллюстраций_в_блоке", pictureCount.HasValue ? pictureCount.Value.ToString() : ""));
                root.Add(CreateMacroNode("Цветность_иллюстраций_в_блоке", pictureColorness_str));
                root.Add(CreateMacroNode("Бумага", paper_str));
                root.Add(CreateMacroNode("Переплёт", cover_str));
                root.Add(CreateMacroNode("Цветность_обложки", coverColorness_str));
                root.Add(CreateMacroNode("Ламинация_обложки", lamination_str));

                // Splits the rounded sum into a whole part and hundredths. For example, 1234.56
                // gives 1234 and 56, and 1234.05 gives 5, not 05.
                root.Add(CreateMacroNode("Продукты_с_темой_РИУ_сумма_целая_часть", Convert.ToInt32(Math.Truncate(RIUSum)).ToString()));
                root.Add(CreateMacroNode("Продукты_с_темой_РИУ_сумма_дробная_часть", Convert.ToInt32((RIUSum - Math.Truncate(RIUSum)) * 100).ToString()));

                root.Add(GetProductDetailsTable(riuDetails, "1"));
            }

            // Group 2 follows the same pattern as group 1, but without the book fields.
            var upDetails = details.Where(x => Util.GetStringAttributeValue(x, "subject.description") == "2").ToList();
            var UPSum = Math.Round(upDetails.Sum(x => Util.GetMoneyAttributeValue(x, "extendedamount") ?? 0), 2);
            root.Add(CreateMacroNode(
                "Есть_Продукты_с_темой_УпП",
                upDetails.Count > 0 ? "1" : "0"));
            if (upDetails.Count > 0)
            {
                root.Add(CreateMacroNode("Продукты_с_темой_УпП_сумма_целая_часть", Convert.ToInt32(Math.Truncate(UPSum)).ToString()));
                root.Add(CreateMacroNode("Продукты_с_темой_УпП_сумма_дробная_часть", Convert.ToInt32((UPSum - Math.Truncate(UPSum)) * 100).ToString()));
                root.Add(GetProductDetailsTable(upDetails, "2"));
            }

            return doc;
        }

        /// <summary>
        /// Builds a Table element with one String child per line, each holding seven Macro nodes
        /// whose names end in index. This gives the group 1 and group 2 tables distinct names, such
        /// as Продукт_Цена1 and Продукт_Цена2. Lines keep the order the query returned.
        /// </summary>
        private static XElement GetProductDetailsTable(List<Entity> quoteDetails, string index)
        {
            var table = new XElement("Table");
            foreach (var d in quoteDetails)
            {
                var detailString = new XElement("String");
                var product = Util.GetEntityReferenceAttributeValue(d, "productid");
                var unit = Util.GetEntityReferenceAttributeValue(d, "uomid");
                var price = Util.GetMoneyAttributeValue(d, "priceperunit");
                var count = Util.GetDecimalAttributeValue(d, "quantity");
                var discount = Util.GetMoneyAttributeValue(d, "manualdiscountamount");
                var total = Util.GetMoneyAttributeValue(d, "extendedamount");
                var annotation = Util.GetStringAttributeValue(d, "new_annotation");

                // The product and unit names come from the Name carried on each lookup reference,
                // not from a separate retrieve.
                detailString.Add(CreateMacroNode($"Продукт_Название{index}", (product ?? new EntityReference()).Name));
                detailString.Add(CreateMacroNode($"Продукт_Ед_изм{index}", (unit ?? new EntityReference()).Name));
                // Numbers are printed with ToString, so they follow the current culture's format.
                detailString.Add(CreateMacroNode($"Продукт_Цена{index}", price.HasValue ? price.Value.ToString() : ""));
                detailString.Add(CreateMacroNode($"Продукт_Количество{index}", count.HasValue ? count.Value.ToString() : ""));
                detailString.Add(CreateMacroNode($"Продукт_Скидка{index}", discount.HasValue ? discount.Value.ToString() : ""));
                detailString.Add(CreateMacroNode($"Продукт_ПолнаяСумма{index}", total.HasValue ? total.Value.ToString() : ""));
                detailString.Add(CreateMacroNode($"Продукт_Примечание{index}", annotation));

                table.Add(detailString);
            }


            return table;
        }

        /// <summary>
        /// Makes one Macro element with Name and Value attributes. value must not be null, because
        /// the XAttribute constructor throws ArgumentNullException for a null value.
        /// </summary>
        private static XElement CreateMacroNode(string name, string value)
        {
            XElement node = new XElement("Macro");
            node.Add(new XAttribute("Name", name));
            node.Add(new XAttribute("Value", value));
            return node;
        }

        /// <summary>
        /// Saves the XML to a uniquely named input file and opens an application session with
        /// connStr. It then runs the script named CreateDocumentFromXML with a fixed template id
        /// and both file paths, and returns the bytes found at the output path. Any failure is
        /// rethrown as a new Exception whose message holds the stage and every inner exception's
        /// text.
        /// </summary>
        private static byte[] GenerateQuoteDoc(XDocument doc, string connStr)
        {
            var step = "";
            // A fresh Guid in each file name keeps simultaneous exports from sharing files. The
            // C:\temp folder must exist and be writable for the save to succeed.
            var inputFile = "C:\\temp\\InputData" + Guid.NewGuid().ToString() + ".xml";
            var outFile = "C:\\temp\\OutputDocumentName" + Guid.NewGuid().ToString() + ".xml";
            try
            {


                step = "Сохранение файла с XML";

                doc.Save(inputFile);

                step = "SBLogon.LoginPoint()";
                var loginPoint = new SBLogon.LoginPoint();

                step = "DIRECTUMLoginPoint.GetApplication()";
                // Because the result is dynamic, member lookups such as ScriptFactory are resolved
                // at run time. A failure there surfaces as an exception caught below.
                dynamic _DIRECTUMConnection = loginPoint.GetApplication(connStr, true);

                step = "_DIRECTUMConnection.ScriptFactory";
                SBRte.IScript Script = _DIRECTUMConnection.ScriptFactory.GetObjectByName("CreateDocumentFromXML");

                // Both paths go to the script so that it and this method work on the same files.
                // outFile is read only after Execute returns.
                Script.Params.Add("TemplateID", "147648");
                Script.Params.Add("InputXMLFilePath", inputFile);
                Script.Params.Add("OutputFilePath", outFile);

                step = "Script.Execute";
                Script.Execute();


                step = "чтенине doc файла";
                var doc1 = File.ReadAllBytes(outFile);

                step = "удаление файлов";
                // Deleting here leaves nothing for the finally block to remove on success, since
                // that block checks File.Exists first.
                File.Delete(inputFile);
                File.Delete(outFile);

                return doc1;


            }
            catch (Exception e)
            {
                var errorMessage = $"Во время генерации КП произошла ошибка [этап '{step}']: {e.ToString()}";
                var inner = e.InnerException;
                while (inner != null)
                {
                    errorMessage += Environment.NewLine + Environment.NewLine + $"Внутрення ошибка: {inner.ToString()}";
                    inner = inner.InnerException;
                }

                // Only the text is kept. The original exception is not attached as InnerException,
                // so callers receive a plain Exception.
                throw new Exception(errorMessage);
            }
            finally
            {
                // The temp files also go when a stage fails.
                if (File.Exists(inputFile)) File.Delete(inputFile);
                if (File.Exists(outFile)) File.Delete(outFile);
            }
        }

        /// <summary>
        /// Builds the quote XML, generates the document, and stores it Base64-encoded as a note on
        /// the quote. It returns true with an empty error, or false with a message naming the
        /// stage. Failures inside GenerateQuoteDoc arrive with their own stage text, which ends up
        /// nested inside this message under the stage генерация файла.
        /// </summary>
        public static bool ExportQuote(Guid quoteId, string connStr, out string error)
        {
            var step = "создание сервиса";
            using (var service = Util.GetService_online())
            {
                try
                {
                    step = "генерация XML";
                    var xmlDocument = CreateXMLForQuote(service, quoteId);
                    step = "генерация файла";
                    var docBytes = GenerateQuoteDoc(xmlDocument, connStr);
                    // A note's documentbody takes Base64 text, so the raw bytes are encoded here.
                    var doc64 = Convert.ToBase64String(docBytes);

                    step = "прикрепить файл";
                    var note = new Entity("annotation");
                    note["objectid"] = new EntityReference("quote", quoteId);
                    note["subject"] = "Коммерческое предложение";
                    note["documentbody"] = doc64;
                    note["mimetype"] = "application/msword";
                    // The note text includes the time to the minute, but the file name only has
                    // the date. Two exports on the same day therefore share a file name but are
                    // stored as separate notes.
                    note["notetext"] = $"Коммерческое предложение от {DateTime.Now.ToString("dd.MM.yyyy HH:mm")}";
                    note["filename"] = $"quote_{DateTime.Now.ToString("dd-MM-yyyy")}.doc";

                    service.Create(note);

                    error = "";
                    return true;
                }
                catch (Exception e)
                {

                    var errorMessage = $"Во время создания КП произошла ошибка [этап '{step}']: {e.ToString()}";
                    var inner = e.InnerException;
                    while (inner != null)
                    {
                        errorMessage += Environment.NewLine + Environment.NewLine + $"Внутрення ошибка: {inner.ToString()}";
                        inner = inner.InnerException;
                    }

                    error = errorMessage;
                    return false;
                }
            }
        }
    }
}
