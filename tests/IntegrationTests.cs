/*
 * Calls the two private static steps of Integration through reflection. CreateXMLForQuote builds
 * macro XML from a quote, and GenerateQuoteDoc passes that XML to the CreateDocumentFromXML script
 * from stubs and returns the document bytes. SeedQuote loads quote metadata first, then the
 * related records, the quote and four quote lines. The first test checks the macros, the two
 * product tables and the generated text. The second checks that a quote whose customer is an
 * account, with no lines, yields empty contact macros, zero product flags and no tables.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Xml.Linq;
using FakeXrmEasy.Extensions;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Talvotra.Dordavex.CrmSolution.Plugins.Tools;
using Xunit;

namespace Talvotra.Dordavex.CrmSolution.Plugins.Tests
{
    /// <summary>
    /// What Integration.ExportQuote does once connected: the macro XML of a quote, then the document
    /// system's script (the stand-in under stubs/) turning it into a document. Both steps are
    /// private and joined by ExportQuote, whose service can't be constructed here.
    /// </summary>
    public class IntegrationTests : CrmTest
    {
        /// <summary>
        /// The id is fixed per test instance, so the seeded quote and the XML request refer to the
        /// same record.
        /// </summary>
        private readonly Guid quoteId = Guid.NewGuid();

        /// <summary>
        /// The static constructor runs once, before the first test of the class, so the encoding is
        /// registered before any XML is built.
        /// </summary>
        static IntegrationTests()
        {
            // The XML declares windows-1251, which .NET 10 has only through this provider.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// MethodInfo.Invoke wraps whatever the target throws in a TargetInvocationException.
        /// Rethrowing the inner exception through ExceptionDispatchInfo keeps its type and stack,
        /// so assertions see the real exception.
        /// </summary>
        private static T Call<T>(string method, params object[] args)
        {
            try
            {
                return (T)typeof(Integration).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                // The compiler does not treat Throw as ending the block, so this line keeps every
                // path returning or throwing. It never runs.
                throw;
            }
        }

        private XDocument QuoteXml() => Call<XDocument>("CreateXMLForQuote", service, quoteId);

        /// <summary>
        /// Single throws when the node has no macro of that name, or more than one. A macro without
        /// a Value attribute gives null.
        /// </summary>
        private static string Macro(XElement node, string name) => (string)node.Elements("Macro").Single(m => (string)m.Attribute("Name") == name).Attribute("Value");

        private void SeedQuote()
        {
            // Each picklist has one option, 100000000, with its label. The test expects that label
            // text as the macro value, for example 4+4 for new_colourfull.
            static PicklistAttributeMetadata Options(string name, string label) => new PicklistAttributeMetadata { LogicalName = name, OptionSet = new OptionSetMetadata(new OptionMetadataCollection { new OptionMetadata(L(label), 100000000) }) };
            var metadata = new EntityMetadata { LogicalName = "quote" };
            // These attributes get plain string metadata only, so the five picklists are the only
            // ones that carry option labels. The format and paper values have no labels here, and
            // the test expects their _other text instead.
            var plain = "quoteid customerid opportunityid quotenumber new_book_name new_count_of_pages new_circulation new_format_of_page new_format_of_page_other new_count_of_pictures new_paper_type new_paper_type_other";
            metadata.SetAttributeCollection(plain.Split(' ').Select(n => (AttributeMetadata)new StringAttributeMetadata { LogicalName = n }).Concat(new[]
            {
                Options("new_colourfull", "4+4"), Options("new_colorfull_of_pictures", "цветные"), Options("new_book_cover", "твёрдый"),
                Options("new_colourfull_of_cover", "4+0"), Options("new_lamination_of_cover", "матовая"),
            }));
            context.InitializeMetadata(metadata);

            var owner = new Entity("systemuser", Guid.NewGuid()) { ["lastname"] = "Смирнова", ["firstname"] = "Анна", ["mobilephone"] = "+7 900 111-11-11", ["internalemailaddress"] = "anna@example.org" };
            var contact = new Entity("contact", Guid.NewGuid()) { ["lastname"] = "Петров", ["firstname"] = "Иван", ["mobilephone"] = "+7 900 222-22-22", ["emailaddress1"] = "ivan@example.org", ["gendercode"] = new OptionSetValue(2) };
            // The creation time is fixed, so the formatted creation-date macro has a known value.
            var opportunity = new Entity("opportunity", Guid.NewGuid()) { ["ownerid"] = owner.ToEntityReference(), ["createdon"] = new DateTime(2026, 3, 5, 12, 0, 0, DateTimeKind.Utc) };
            var quote = new Entity("quote", quoteId)
            {
                ["customerid"] = contact.ToEntityReference(), ["opportunityid"] = opportunity.ToEntityReference(), ["quotenumber"] = "КП-7",
                ["new_book_name"] = "Сказки", ["new_count_of_pages"] = 120, ["new_circulation"] = 500,
                ["new_format_of_page"] = new OptionSetValue(100000003), ["new_format_of_page_other"] = "145x215",
                ["new_paper_type"] = new OptionSetValue(100000002), ["new_paper_type_other"] = "дизайнерская",
                ["new_colourfull"] = new OptionSetValue(100000000), ["new_count_of_pictures"] = 12, ["new_colorfull_of_pictures"] = new OptionSetValue(100000000),
                ["new_book_cover"] = new OptionSetValue(100000000), ["new_colourfull_of_cover"] = new OptionSetValue(100000000), ["new_lamination_of_cover"] = new OptionSetValue(100000000),
            };
            var records = new[] { owner, contact, opportunity, quote }.ToList();
            // The lines' subjects are 1, 1, 2 and 3. The subject-1 lines sum 1000.10 + 234.45 =
            // 1234.55, which the test expects as the РИУ macros 1234 and 55. Subject 2 gives
            // 100.05, expected as 100 and 5, so the fractional part is printed without a leading
            // zero. The subject-3 line appears in neither of the two tables.
            foreach (var (product, subject, total) in new[] { ("Вёрстка", "1", 1000.10m), ("Печать", "1", 234.45m), ("Продвижение", "2", 100.05m), ("Доставка", "3", 50m) })
            {
                var subjectRecord = new Entity("subject", Guid.NewGuid()) { ["description"] = subject };
                // The product record has no name, so the expected product names can only come from
                // the Name set on the line's productid reference.
                var productRecord = new Entity("product", Guid.NewGuid()) { ["subjectid"] = subjectRecord.ToEntityReference() };
                records.AddRange(new[] { subjectRecord, productRecord, new Entity("quotedetail", Guid.NewGuid())
                {
                    ["quoteid"] = quote.ToEntityReference(), ["productid"] = new EntityReference("product", productRecord.Id) { Name = product },
                    ["uomid"] = new EntityReference("uom", Guid.NewGuid()) { Name = "шт" }, ["priceperunit"] = new Money(total), ["quantity"] = 1m,
                    ["extendedamount"] = new Money(total), ["new_annotation"] = "к " + product,
                } });
            }

            // Metadata was loaded first, so labels for the picklists are available when the XML is
            // built.
            context.Initialize(records);
        }

        [Fact]
        public void QuoteBecomesMacroXmlAndThenADocument()
        {
            SeedQuote();
            var xml = QuoteXml();

            var root = xml.Root;
            Assert.Equal("windows-1251", xml.Declaration.Encoding);
            Assert.Equal("Петров Иван", Macro(root, "Контакт_ФИО"));
            Assert.Equal("2", Macro(root, "Контакт_Пол"));
            Assert.Equal("Смирнова Анна", Macro(root, "Возможная_Ответственный_ФИО"));
            Assert.Equal("05.03.2026", Macro(root, "Возможная_Сделка_Дата_Создания"));
            Assert.Equal("КП-7", Macro(root, "КодПредложения"));
            Assert.Equal("145x215", Macro(root, "Формат"));
            Assert.Equal("дизайнерская", Macro(root, "Бумага"));
            Assert.Equal("4+4", Macro(root, "Блок"));
            Assert.Equal("матовая", Macro(root, "Ламинация_обложки"));
            Assert.Equal("1234", Macro(root, "Продукты_с_темой_РИУ_сумма_целая_часть"));
            Assert.Equal("55", Macro(root, "Продукты_с_темой_РИУ_сумма_дробная_часть"));
            Assert.Equal("100", Macro(root, "Продукты_с_темой_УпП_сумма_целая_часть"));
            Assert.Equal("5", Macro(root, "Продукты_с_темой_УпП_сумма_дробная_часть"));
            var tables = root.Elements("Table").ToArray();
            // The order of lines within a table is not fixed, so the names are sorted before
            // comparing.
            Assert.Equal(new[] { "Вёрстка", "Печать" }, tables[0].Elements("String").Select(s => Macro(s, "Продукт_Название1")).OrderBy(n => n));
            Assert.Equal("к Продвижение", Macro(tables[1].Elements("String").Single(), "Продукт_Примечание2"));
            Assert.Equal(2, tables.Length);

            // The file count must match before and after generation. Producing the document leaves
            // no new file in the working directory whose name starts with C:.
            var before = Directory.GetFiles(".", "C:*").Length;
            // The LoginPoint in stubs ignores the connection string, so any text works here.
            var document = Encoding.UTF8.GetString(Call<byte[]>("GenerateQuoteDoc", xml, "connection"));

            // The script writes Template followed by the TemplateID parameter as its first line,
            // so this checks the template id that GenerateQuoteDoc passes.
            Assert.StartsWith("Template 147648", document);
            Assert.Contains("Контакт_ФИО: Петров Иван", document);
            // For each table row, the script joins the row's macros with "; ", so this line is the
            // subject-2 row's name and unit.
            Assert.Contains("Продукт_Название2: Продвижение; Продукт_Ед_изм2: шт", document);
            Assert.Equal(before, Directory.GetFiles(".", "C:*").Length);
        }

        [Fact]
        public void QuoteOfAnAccountWithoutLinesHasNoBookMacrosNorTables()
        {
            // There is no metadata and no quote line. A book name is set, yet no Название macro is
            // expected.
            context.Initialize(new Entity("quote", quoteId) { ["customerid"] = new EntityReference("account", Guid.NewGuid()), ["new_book_name"] = "Сказки" });

            var root = QuoteXml().Root;

            Assert.Equal("", Macro(root, "Контакт_ФИО"));
            Assert.Equal("0", Macro(root, "Есть_Продукты_с_темой_РИУ"));
            Assert.Equal("0", Macro(root, "Есть_Продукты_с_темой_УпП"));
            Assert.Empty(root.Elements("Macro").Where(m => (string)m.Attribute("Name") == "Название"));
            Assert.Empty(root.Elements("Table"));
        }
    }
}
