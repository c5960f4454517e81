/*
 * Tests for the RBBL and CharlesSchwab plugins. Each test writes a statement file to its own
 * temporary folder and calls LoadFile with the example host's argument dictionary. While LoadFile
 * waits on a modal form, a timer in Load answers it: it types the picked path into the file form,
 * or records and closes a message box. The test then reads the host's "table" and "accounts"
 * tables back through Rows and Accounts and compares them with expected values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using RBBL;
using Xunit;

// Application.OpenForms is one list for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImportPlugins.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so folder, args and messages start fresh every
    /// time, and Dispose deletes the folder with all it holds.
    /// </summary>
    public class ImportTests : IDisposable
    {
        // An RBBL statement as rows of cells: text before the header, the account row with its
        // period, then dated rows with the amount in column 2 or 3, two on one date and a zero row.
        private static readonly object[][] Statement =
        {
            new object[] { "RBBL Statement" },
            new object[] { "Account Number", "Name", "x", "y", "Period" },
            new object[] { "12345", "JOHN", null, null, "01/03/2024 - 31/03/2024" },
            new object[] { "Date", "Description", "Debit", "Credit", "Balance" },
            new object[] { new DateTime(2024, 3, 5), "ATM CASH", -200m, null, 800m },
            new object[] { new DateTime(2024, 3, 5), "FEE WAIVED", 0m, null, 800m },
            new object[] { new DateTime(2024, 3, 5), "POS", -50m, null, 750m },
            new object[] { new DateTime(2024, 3, 15), "SALARY", null, 5000m, 5750m },
        };

        /// <summary>
        /// The expected rows, in the field order that Rows joins them. The zero "FEE WAIVED" row is
        /// left out, but POS still gets 003, so the skipped row on 5 March uses up sequence number
        /// 002.
        /// </summary>
        private static readonly string[] StatementRows =
        {
            "12345|2024-03-05|FITID20240305001|ATM CASH|-200.00|DEBIT||",
            "12345|2024-03-05|FITID20240305003|POS|-50.00|DEBIT||",
            "12345|2024-03-15|FITID20240315001|SALARY|5000.00|CREDIT||",
        };

        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// The host's own HostArgs gives the plugins the same tables and keys that the example host
        /// hands them.
        /// </summary>
        private readonly Dictionary<string, object> args = ExampleHost.Program.HostArgs();
        private readonly List<string> messages = new List<string>();

        public ImportTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// CSV dates are written day first, so the CSV case runs only under en-GB. Workbook dates
        /// are serial numbers and are expected to load the same under a month-first culture.
        /// </summary>
        [Theory]
        [InlineData(".csv", "en-GB")]
        [InlineData(".xlsx", "en-GB")]
        [InlineData(".xlsx", "en-US")]
        public void RbblStatementLoadsItsRowsUnderTheAccount(string extension, string culture)
        {
            string path = extension == ".csv" ? WriteCsv(Statement) : WriteXlsx(Statement);

            Dictionary<string, object> result = Load(new RBBL.RBBL(), path, culture);

            Assert.Equal(StatementRows, Rows());
            // Expected is one account row, with the account number in both Number and Name and the
            // host's currency "USD".
            Assert.Equal(new object[] { "12345", "12345", "Checking", "USD", 800m, 1 }, Assert.Single(Accounts().Rows.Cast<DataRow>()).ItemArray);
            // The period cell "01/03/2024 - 31/03/2024", read day first, gives 1 March to 31
            // March.
            Assert.Equal(new DateTime(2024, 3, 1), result["startDate"]);
            Assert.Equal(new DateTime(2024, 3, 31), result["endDate"]);
            Assert.Equal("12345", result["accountNumber"]);
            Assert.Empty(messages);
        }

        [Fact]
        public void RbblCsvRowThatFailsIsCountedAndTheRestStayUnderTheAccount()
        {
            var badRow = new object[] { new DateTime(2024, 3, 6), "BAD AMOUNT", "abc", null, 800m };
            // Take(5) ends at the ATM row, so the bad row dated 6 March lands between it and the 5
            // March zero row. The FITIDs for 5 March are unchanged.
            string path = WriteCsv(Statement.Take(5).Append(badRow).Concat(Statement.Skip(5)).ToArray());

            Dictionary<string, object> result = Load(new RBBL.RBBL(), path);

            Assert.Equal(StatementRows, Rows());
            Assert.Equal("12345", Assert.Single(Accounts().Rows.Cast<DataRow>())[0]);
            Assert.Equal("12345", result["accountNumber"]);
            // A single message box is expected, captioned "Errors loading file.", whose text ends
            // in the failed-row count (1).
            Assert.Matches(@"^Errors loading file\.: [^\n]+ \(1\)\r\n$", Assert.Single(messages));
        }

        [Fact]
        public void RbblPeriodThatDoesNotParseGivesWayToTheRowsDates()
        {
            // Only the account row has "12345" as its first cell. Its period is replaced by text
            // that does not split into two dates.
            string path = WriteCsv(Statement.Select(row => row[0] as string == "12345" ? new object[] { "12345", "JOHN", null, null, "March 2024" } : row).ToArray());

            Dictionary<string, object> result = Load(new RBBL.RBBL(), path);

            Assert.Equal(StatementRows, Rows());
            // Without a usable period, the dates are those of the first and last loaded rows: 5
            // and 15 March.
            Assert.Equal(new DateTime(2024, 3, 5), result["startDate"]);
            Assert.Equal(new DateTime(2024, 3, 15), result["endDate"]);
        }

        [Fact]
        public void RbblReturnsNullWhenNothingLoads()
        {
            var rbbl = new RBBL.RBBL();

            // A null path cancels the file form. This gives null with no message box.
            Assert.Null(Load(rbbl, null));
            Assert.Empty(messages);

            // Four rows stop before the first transaction. The expected result is an error on the
            // status label, not a message box.
            Assert.Null(Load(rbbl, WriteCsv(Statement.Take(4).ToArray())));
            Assert.Equal("ERROR: File does not contain any transactions.", ((ToolStripStatusLabel)args["progress"]).Text);
            Assert.Empty(messages);

            // A .xlsx file that is not a zip archive must fail with one message box.
            string notAWorkbook = Path.Combine(folder, "statement.xlsx");
            File.WriteAllText(notAWorkbook, "no zip here");
            Assert.Null(Load(rbbl, notAWorkbook));
            Assert.StartsWith("Error loading file: Error reading XLSX file: ", Assert.Single(messages));

            // None of the three failed loads may leave rows in either table.
            Assert.Empty(((DataTable)args["table"]).Rows);
            Assert.Empty(Accounts().Rows);
        }

        [Fact]
        public void CharlesSchwabCsvLoadsWithdrawalsChecksAndDeposits()
        {
            // The path goes into args, as the host sets it after its own dialog. Load gets null,
            // so any file form that opens is cancelled.
            args["filePath"] = Path.Combine(folder, "schwab.csv");
            File.WriteAllText((string)args["filePath"],
                "\"Date\",\"Status\",\"Type\",\"CheckNumber\",\"Description\",\"Withdrawal\",\"Deposit\",\"RunningBalance\"\r\n" +
                "\"03/07/2024\",\"Posted\",\"ATM\",\"\",\"ATM WITHDRAWAL AT A VERY LONG PLACE NAME\",\"$100.00\",\"\",\"$900.00\"\r\n" +
                "\"3/7/2024\",\"Posted\",\"CHECK\",\"1001\",\"CHECK PAID\",\"$50.00\",\"\",\"$850.00\"\r\n" +
                "\"03/10/2024\",\"Posted\",\"ATM\",\"\",\"BROKEN\",\"12..x\",\"\",\"\"\r\n" +
                "\"03/09/2024\",\"Posted\",\"DEPOSIT\",\"\",\"PAYROLL\",\"\",\"$1,000.00\",\"$1,850.00\"\r\n" +
                "\"Total\",\"\",\"\",\"\",\"\",\"$150.00\",\"$1,000.00\",\"\"\r\n");

            Dictionary<string, object> result = Load(new CharlesSchwab.CharlesSchwab(), null);

            // Expected here: "3/7/2024" without padding parses, and the two 7 March rows number
            // 001 and 002. The check gets type CHECK and reference 1001. Payee is the first 32
            // characters of the withdrawal memo. The broken row and the Total row are left out.
            Assert.Equal(new[]
            {
                "|2024-03-07|FITID20240307001|ATM WITHDRAWAL AT A VERY LONG PLACE NAME|-100.00|DEBIT||ATM WITHDRAWAL AT A VERY LONG PL",
                "|2024-03-07|FITID20240307002|CHECK PAID|-50.00|CHECK|1001|CHECK PAID",
                "|2024-03-09|FITID20240309001|PAYROLL|1000.00|CREDIT||",
            }, Rows());
            Assert.Equal(new DateTime(2024, 3, 7), result["startDate"]);
            // The broken 10 March row does not load, so the end date is 9 March.
            Assert.Equal(new DateTime(2024, 3, 9), result["endDate"]);
            // Only the "12..x" row is counted as an error; the Total row is not.
            Assert.Matches(@"^Errors loading file\.: [^\n]+ \(1\)\r\n$", Assert.Single(messages));
        }

        [Fact]
        public void EachPluginGivesItsButtonWithTheHostVersion()
        {
            var plugins = new (IBasicInterface Plugin, string Text)[] { (new RBBL.RBBL(), "RBBL (BB)"), (new CharlesSchwab.CharlesSchwab(), "Charles Schwab") };
            foreach (var (plugin, text) in plugins)
            {
                // The version "2.5" differs from the host's "1.0", so the Tag shows that the value
                // passed in is used.
                ToolStripButton button = plugin.GetButton(new Dictionary<string, object> { { "version", "2.5" } });
                Assert.Equal(text, button.Text);
                Assert.Equal("2.5", button.Tag);
            }
        }

        /// <summary>
        /// Calls LoadFile with the host's args under the given culture, day first unless told, and
        /// answers its dialogs: the file dialog gets the picked path, or is cancelled when it is
        /// null, and each message box is noted as "caption: text" and closed.
        /// </summary>
        private Dictionary<string, object> Load(IBasicInterface plugin, string picked, string culture = "en-GB")
        {
            // LoadFile runs on this same thread, so the plugin parses dates and amounts under this
            // culture.
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
            messages.Clear();
            // Where(answered.Add) passes only forms not seen before, so a form still closing on a
            // later tick is not handled twice. ToList takes a copy because closing forms changes
            // OpenForms.
            var answered = new HashSet<Form>();
            // A Windows Forms timer ticks only through this thread's message loop. A modal form
            // shown inside LoadFile runs that loop, so the handler fires while LoadFile is
            // waiting.
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (sender, e) =>
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().Where(answered.Add).ToList())
                    {
                        // A form with a drop-down combo box is taken to be the file form, and that
                        // combo holds the file name.
                        ComboBox fileName = Descendants(form).OfType<ComboBox>().FirstOrDefault(box => box.DropDownStyle == ComboBoxStyle.DropDown);
                        if (fileName != null && picked != null)
                        {
                            // The path is typed in and the form's accept button is pressed.
                            // continue keeps the form from being closed here.
                            fileName.Text = picked;
                            ((Button)form.AcceptButton).PerformClick();
                            continue;
                        }
                        if (fileName == null)
                        {
                            // The caption and the private msgbox_text field are recorded. If the
                            // form has no such field, the null-conditional leaves only the caption
                            // and ": ".
                            messages.Add(form.Text + ": " + form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form));
                        }
                        // A file form reached with a null path is closed without an answer, which
                        // cancels it.
                        form.Close();
                    }
                };
                timer.Start();
                // Disposing the timer when the using block ends stops it as soon as LoadFile
                // returns.
                return plugin.LoadFile(args);
            }
        }

        private static IEnumerable<Control> Descendants(Control control)
        {
            // The walk is depth first and puts each child before its own descendants.
            return control.Controls.Cast<Control>().SelectMany(child => Descendants(child).Prepend(child));
        }

        private DataTable Accounts()
        {
            return (DataTable)args["accounts"];
        }

        private string[] Rows()
        {
            // Each view row becomes account|date|FITID|memo|amount|type|reference|payee. Dates are
            // written yyyy-MM-dd and amounts as invariant two-place decimals, for example -200m
            // gives "-200.00".
            return ((DataTable)args["table"]).DefaultView.Cast<DataRowView>().Select(row => string.Join("|",
                row["Account"], ((DateTime)row["Date"]).ToString("yyyy-MM-dd"), row["FITID"], row["Memo"],
                ((decimal)row["Amount"]).ToString("0.00", CultureInfo.InvariantCulture), row["TRNTYPE"], row["Reference"], row["Payee"])).ToArray();
        }

        private string WriteCsv(object[][] rows)
        {
            string path = Path.Combine(folder, "statement.csv");
            // Dates become dd/MM/yyyy. Decimals are quoted because of the thousands separator:
            // 5000m gives "5,000.00" inside quotes. Null cells become empty fields and strings go
            // in unquoted.
            File.WriteAllLines(path, rows.Select(row => string.Join(",", row.Select(cell =>
                cell is DateTime date ? date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) :
                cell is decimal amount ? "\"" + amount.ToString("#,0.00", CultureInfo.InvariantCulture) + "\"" : cell))));
            return path;
        }

        // A workbook with text in shared strings, empty cells left out, and dates as serial
        // numbers in a cell style with the built-in date format 14.
        private string WriteXlsx(object[][] rows)
        {
            const string main = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"";
            var shared = new List<string>();
            var sheet = new StringBuilder();
            for (int r = 0; r < rows.Length; r++)
            {
                sheet.Append("<row>");
                for (int c = 0; c < rows[r].Length; c++)
                {
                    // Column letters count from A. For example, r = 2 and c = 4 gives "E3".
                    string cellRef = (char)('A' + c) + (r + 1).ToString();
                    if (rows[r][c] is string text)
                    {
                        // Each string gets its own shared-string entry, even if it repeats, and
                        // the cell stores its index.
                        shared.Add(text);
                        sheet.Append($"<c r=\"{cellRef}\" t=\"s\"><v>{shared.Count - 1}</v></c>");
                    }
                    else if (rows[r][c] is DateTime date)
                    {
                        // Style 1 is the second xf, with format 14. The value is the OLE serial
                        // number: 5 March 2024 gives 45356.
                        sheet.Append($"<c r=\"{cellRef}\" s=\"1\"><v>{date.ToOADate()}</v></c>");
                    }
                    else if (rows[r][c] is decimal amount)
                    {
                        // Null cells match no branch, so they are left out of the row.
                        sheet.Append($"<c r=\"{cellRef}\"><v>{amount.ToString(CultureInfo.InvariantCulture)}</v></c>");
                    }
                }
                sheet.Append("</row>");
            }
            string path = Path.Combine(folder, "statement.xlsx");
            using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                var parts = new Dictionary<string, string>
                {
                    { "xl/styles.xml", $"<styleSheet {main}><cellXfs><xf numFmtId=\"0\"/><xf numFmtId=\"14\"/></cellXfs></styleSheet>" },
                    { "xl/sharedStrings.xml", $"<sst {main}>{string.Concat(shared.Select(text => $"<si><t>{text}</t></si>"))}</sst>" },
                    { "xl/worksheets/sheet1.xml", $"<worksheet {main}><sheetData>{sheet}</sheetData></worksheet>" },
                };
                foreach (KeyValuePair<string, string> part in parts)
                {
                    // Disposing the writer closes the entry stream before the next entry is
                    // created. A ZipArchive in Create mode lets only one entry be open at a time.
                    using (var writer = new StreamWriter(archive.CreateEntry(part.Key).Open()))
                    {
                        writer.Write(part.Value);
                    }
                }
            }
            return path;
        }
    }
}
