/*
 * Imports a bank statement the user picks, either a CSV export or an .xlsx workbook, into
 * DataTables supplied by the caller through IBasicInterface. LoadFile takes its tables, status
 * label and settings from the args dictionary, clears the tables, and then walks the rows. A row
 * whose first cell reads Account Number marks the next row as the account line with the statement
 * period, and later rows that start with a date become transactions. NoDriverExcel first turns a
 * workbook into string rows by unzipping it and reading its XML parts, and it uses GetColumnIndex
 * to keep each cell in its column. Failures on single rows are counted by message and shown at the
 * end, and the returned dictionary carries the statement dates and account number back to the
 * caller.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.VisualBasic.FileIO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace RBBL
{
    /// <summary>
    /// Implements IBasicInterface for one statement layout and keeps no state between calls apart
    /// from the ownDialog flag.
    /// </summary>
    public class RBBL : IBasicInterface
    {
        public bool ownDialog;

        public RBBL()
        {
            ownDialog = true;
        }

        /// <summary>
        /// Reads the file and fills table with one row per nonzero transaction and accounts with
        /// one account row, then returns the statement summary. It returns null when the dialog is
        /// cancelled or no transaction row was added. args must hold filePath, table, currency,
        /// accounts, defAccount, progress, payeeTable and dateFormat, and a missing key throws
        /// before anything is cleared.
        /// </summary>
        public Dictionary<string, object> LoadFile(Dictionary<string, object> args)
        {
            string filePath = Conversions.ToString(args["filePath"]);

            // The dialog always runs, and the file chosen in it replaces the filePath read from
            // args. Cancelling returns null before either table is cleared, so earlier data stays
            // in place.
            using (OpenFileDialog ofd = new OpenFileDialog
            {
                Filter = "Excel Files|*.xlsx|CSV Files|*.csv",
                Title = "Select RBBL (BB) Statement"
            })
            {
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    filePath = ofd.FileName;
                }
                else
                {
                    return null;
                }
            }

            var table = (DataTable)args["table"];
            string currency = Conversions.ToString(args["currency"]);
            var accounts = (DataTable)args["accounts"];
            string defAccount = Conversions.ToString(args["defAccount"]);
            var progress = (ToolStripStatusLabel)args["progress"];
            var payeeTable = (DataTable)args["payeeTable"];

            // When dateFormat is empty or Default, dates parse day first, then month, then a
            // four-digit year, with one or two digits for the day. Any other value is used as the
            // single exact format. The '/' in these patterns stands for the date separator of
            // CurrentUICulture, which every TryParseExact below uses.
            string[] dateFormats = Conversions.ToString(args["dateFormat"]) == "Default" || string.IsNullOrEmpty(Conversions.ToString(args["dateFormat"])) ?
                                    new string[] { "d/M/yyyy", "dd/M/yyyy" } : new string[] { Conversions.ToString(args["dateFormat"]) };
            // Both output tables are emptied after every confirmed dialog, so a load replaces
            // earlier data rather than adding to it, even when the new file then yields nothing.
            table.Rows.Clear();
            accounts.Rows.Clear();

            // Maps each exception message to how many times it occurred, so a failure repeated on
            // many rows shows as one line with a count.
            var errors = new Dictionary<string, int>();
            var statementDates = new List<DateTime>();
            // Counts the rows seen for each transaction date, and that count becomes the daily
            // sequence number in each FITID.
            var existingFITIDs = new Dictionary<DateTime, int>();
            // Receives the balance from the first transaction row whose fifth field parses.
            // readBalance turns false after that, so later rows never overwrite it. Until a
            // balance parses, each failed TryParse leaves balAmount at 0.
            decimal balAmount = 0;
            bool readBalance = true;

            // The format is chosen by extension only, so a file ending in neither .csv nor .xlsx
            // adds no rows and reaches the empty-table error below.
            if (filePath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            {
                // Code page 1252 decodes the CSV as Windows-1252, and quoted fields may contain
                // commas.
                using (var parser = new TextFieldParser(filePath, Encoding.GetEncoding(1252)) { HasFieldsEnclosedInQuotes = true, Delimiters = new string[] { "," } })
                {
                    bool foundHeader = false;
                    DateTime transDate = DateTime.MinValue;
                    DataRow row = null;
                    while (!parser.EndOfData)
                    {
                        try
                        {
                            string[] fields = parser.ReadFields();
                            // The header row only serves as a marker and is not stored, so the
                            // next line read is taken as the account line.
                            if (fields[0].Trim().Equals("Account Number", StringComparison.CurrentCultureIgnoreCase))
                            {
                                foundHeader = true;
                                continue;
                            }
                            if (foundHeader)
                            {
                                // The account line gives the account number in field 0 and the
                                // statement period in field 4 as start - end. A period that does
                                // not split into exactly two parseable dates is skipped, for
                                // example one whose dates themselves contain '-'. Because the
                                // inner loop then reads to the end of the file, only the first
                                // header block in a CSV is used.
                                defAccount = fields[0].Trim();
                                var dateRange = fields[4].Trim().Split(new[] { '-' });
                                if (dateRange.Length == 2 &&
                                    DateTime.TryParseExact(dateRange[0].Trim(), dateFormats, CultureInfo.CurrentUICulture, DateTimeStyles.None, out DateTime stmtStart) &&
                                    DateTime.TryParseExact(dateRange[1].Trim(), dateFormats, CultureInfo.CurrentUICulture, DateTimeStyles.None, out DateTime stmtEnd))
                                {
                                    statementDates.Add(stmtStart);
                                    statementDates.Add(stmtEnd);
                                }
                                // This inner loop consumes every remaining line as a transaction
                                // row. A line whose first field isn't a date is ignored without an
                                // error, and a line that fails is counted and reading goes on.
                                while (!parser.EndOfData)
                                {
                                    try
                                    {
                                        fields = parser.ReadFields();
                                        if (DateTime.TryParseExact(fields[0].Trim(), dateFormats, CultureInfo.CurrentUICulture, DateTimeStyles.None, out transDate))
                                        {
                                            // The counter rises before the amount is parsed, so a
                                            // row that later fails or has a zero amount still uses
                                            // up a sequence number for its date.
                                            if (!existingFITIDs.TryGetValue(transDate, out _))
                                            {
                                                existingFITIDs.Add(transDate, 1);
                                            }
                                            else
                                            {
                                                existingFITIDs[transDate]++;
                                            }
                                            if (readBalance && decimal.TryParse(fields[4].Trim(), NumberStyles.Currency, CultureInfo.InvariantCulture, out balAmount))
                                            {
                                                readBalance = false;
                                            }
                                            row = table.NewRow();
                                            row["Account"] = defAccount;
                                            row["Date"] = transDate;
                                            // The FITID is the text FITID, then the date as
                                            // yyyyMMdd, then the day's counter padded to three
                                            // digits, so the second row on a day ends in 002. A
                                            // counter above 999 prints in full and makes the id
                                            // longer.
                                            row["FITID"] = string.Format("FITID{0}{1:D3}", Strings.Format(transDate, "yyyyMMdd"), existingFITIDs[transDate]);
                                            row["Memo"] = fields[1].Trim();
                                            // An empty field 2 means the amount is in field 3;
                                            // otherwise field 2 is used and field 3 is ignored.
                                            // NumberStyles.Currency with InvariantCulture accepts
                                            // thousands commas, a sign or parentheses, so
                                            // (1,200.50) parses as -1200.50. An amount that won't
                                            // parse throws, and the row is counted as an error.
                                            if (string.IsNullOrEmpty(fields[2].Trim()))
                                            {
                                                row["Amount"] = decimal.Parse(fields[3].Trim(), NumberStyles.Currency, CultureInfo.InvariantCulture);
                                            }
                                            else
                                            {
                                                row["Amount"] = decimal.Parse(fields[2].Trim(), NumberStyles.Currency, CultureInfo.InvariantCulture);
                                            }
                                            // Positive amounts become CREDIT and negative ones
                                            // DEBIT. A zero amount would become DEBIT, but such
                                            // rows are not added.
                                            row["TRNTYPE"] = decimal.Compare(Conversions.ToDecimal(row["Amount"]), 0m) > 0 ? "CREDIT" : "DEBIT";
                                            if (decimal.Compare(Conversions.ToDecimal(row["Amount"]), 0m) != 0)
                                            {
                                                table.Rows.Add(row);
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // The Visual Basic Err state is set and cleared around the
                                        // count, so the exception is recorded only in errors and
                                        // the inner loop moves on to the next line.
                                        ProjectData.SetProjectError(ex);
                                        if (errors.ContainsKey(ex.Message))
                                        {
                                            errors[ex.Message]++;
                                        }
                                        else
                                        {
                                            errors.Add(ex.Message, 1);
                                        }
                                        ProjectData.ClearProjectError();
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Failures outside the inner loop are counted the same way, such as a
                            // malformed line before the header or an account line with fewer than
                            // five fields. The outer loop then goes on with foundHeader still set,
                            // so the next line is again taken as the account line.
                            ProjectData.SetProjectError(ex);
                            if (errors.ContainsKey(ex.Message))
                            {
                                errors[ex.Message]++;
                            }
                            else
                            {
                                errors.Add(ex.Message, 1);
                            }
                            ProjectData.ClearProjectError();
                        }
                    }
                }
            }
            else if (filePath.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
            {
                // Read Excel file
                var result = NoDriverExcel(filePath, dateFormats);
                // Rows are processed only when the workbook read succeeded and gave at least one
                // row. Otherwise the message box below explains why, and the table stays empty.
                if (result.Success && result.Rows.Count > 0)
                {
                    DateTime transDate = DateTime.MinValue;
                    DataRow row = null;
                    foreach (var fields in result.Rows)
                    {
                        try
                        {
                            if (fields[0].Trim().Equals("Account Number", StringComparison.CurrentCultureIgnoreCase))
                            {
                                // HOLDING in defAccount marks the next row as the account line, so
                                // the defAccount from args is replaced only when the sheet has an
                                // Account Number header. Unlike the CSV path, each further header
                                // starts a new account line, and its period is added to
                                // statementDates.
                                defAccount = "HOLDING";
                                continue;
                            }

                            // The whole account line is used here: it sets the account for all
                            // following rows and is never read as a transaction.
                            if (defAccount == "HOLDING")
                            {
                                defAccount = fields[0].Trim();
                                var dateRange = fields[4].Trim().Split(new[] { '-' });
                                if (dateRange.Length == 2 &&
                                    DateTime.TryParseExact(dateRange[0].Trim(), dateFormats, CultureInfo.CurrentUICulture, DateTimeStyles.None, out DateTime stmtStart) &&
                                    DateTime.TryParseExact(dateRange[1].Trim(), dateFormats, CultureInfo.CurrentUICulture, DateTimeStyles.None, out DateTime stmtEnd))
                                {
                                    statementDates.Add(stmtStart);
                                    statementDates.Add(stmtEnd);
                                }
                                continue;
                            }

                            // Any row whose first cell parses as a date becomes a transaction,
                            // even before a header, under whatever account defAccount holds at
                            // that point. Other rows are skipped without error. From here the
                            // steps match the CSV path.
                            if (DateTime.TryParseExact(fields[0].Trim(), dateFormats, CultureInfo.CurrentUICulture, DateTimeStyles.None, out transDate))
                            {
                                if (!existingFITIDs.TryGetValue(transDate, out _))
                                {
                                    existingFITIDs.Add(transDate, 1);
                                }
                                else
                                {
                                    existingFITIDs[transDate]++;
                                }
                                if (readBalance && decimal.TryParse(fields[4].Trim(), NumberStyles.Currency, CultureInfo.InvariantCulture, out balAmount))
                                {
                                    readBalance = false;
                                }
                                row = table.NewRow();
                                row["Account"] = defAccount;
                                row["Date"] = transDate;
                                row["FITID"] = string.Format("FITID{0}{1:D3}", Strings.Format(transDate, "yyyyMMdd"), existingFITIDs[transDate]);
                                row["Memo"] = fields[1].Trim();
                                if (string.IsNullOrEmpty(fields[2].Trim()))
                                {
                                    row["Amount"] = decimal.Parse(fields[3].Trim(), NumberStyles.Currency, CultureInfo.InvariantCulture);
                                }
                                else
                                {
                                    row["Amount"] = decimal.Parse(fields[2].Trim(), NumberStyles.Currency, CultureInfo.InvariantCulture);
                                }
                                row["TRNTYPE"] = decimal.Compare(Conversions.ToDecimal(row["Amount"]), 0m) > 0 ? "CREDIT" : "DEBIT";
                                if (decimal.Compare(Conversions.ToDecimal(row["Amount"]), 0m) != 0)
                                {
                                    table.Rows.Add(row);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            if (errors.ContainsKey(ex.Message))
                            {
                                errors[ex.Message]++;
                            }
                            else
                            {
                                errors.Add(ex.Message, 1);
                            }
                            ProjectData.ClearProjectError();
                        }
                    }
                }
                else
                {
                    // A successful read with zero rows gets a general message, while a failed read
                    // shows the exception text that NoDriverExcel returned.
                    MessageBox.Show(result.Success && result.Rows.Count == 0 ? "Unable to extract transactions from selected file." : result.Message,
                                    "Error loading file", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }

            // With no row added, progress shows whether errors or simply no transactions were the
            // cause, and any errors are listed. Null then tells the caller that nothing was
            // loaded, and both tables are left empty.
            if (table.Rows.Count == 0)
            {
                progress.Text = string.Format("ERROR: {0}", errors.Count > 0 ? "Errors encountered loading file" : "File does not contain any transactions.");

                if (errors.Count > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    // Each distinct message becomes one line ending in its count in parentheses,
                    // so a message seen three times ends in (3).
                    Array.ForEach(errors.Keys.ToArray(), x => sb.Append(x + " (" + Conversions.ToString(errors[x]) + ")\r\n"));
                    MessageBox.Show(sb.ToString(), "Errors loading file.", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    sb.Length = 0;
                }

                return null;
            }

            try
            {
                DataRow row = accounts.NewRow();
                // The account row takes its values by position, so this order must match the
                // columns of the accounts table. balAmount is 0 when no balance parsed. A failure
                // here is added to errors, which are reported just below, but the load still
                // succeeds.
                row.ItemArray = new object[] { defAccount, defAccount, "Checking", currency, balAmount, 1 };
                accounts.Rows.Add(row);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                if (errors.ContainsKey(ex.Message))
                {
                    errors[ex.Message]++;
                }
                else
                {
                    errors.Add(ex.Message, 1);
                }
                ProjectData.ClearProjectError();
            }

            // The sort applies only to the DefaultView, and the rows themselves stay in file
            // order. Dates sort ascending, and rows on the same date are ordered by FITID, whose
            // three-digit counter sorts as text in numeric order.
            table.DefaultView.Sort = "Date, FITID ASC";
            progress.Text = "Ready ...";

            if (errors.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                Array.ForEach(errors.Keys.ToArray(), x => sb.Append(x + " (" + Conversions.ToString(errors[x]) + ")\r\n"));
                // Errors are shown even when the load succeeds, because rows that failed were
                // skipped while the rest loaded.
                MessageBox.Show(sb.ToString(), "Errors loading file.", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                sb.Length = 0;
            }

            // The statement start and end come from the first and last entries in statementDates,
            // which holds the start and end of each period that parsed. When no period parsed, the
            // earliest and latest transaction dates stand in.
            if (statementDates.Count == 0)
            {
                statementDates.Add(Conversions.ToDate(table.Compute("MIN(Date)", "")));
                statementDates.Add(Conversions.ToDate(table.Compute("MAX(Date)", "")));
            }
            // acType CR and multiCurrency false are constant here. The account number is the last
            // one read, or the defAccount from args if no account line was found.
            return new Dictionary<string, object>
            {
                { "startDate", statementDates.First() },
                { "endDate", statementDates.Last() },
                { "acType", "CR" },
                { "multiCurrency", false },
                { "priCur", currency },
                { "accountNumber", defAccount }
            };
        }

        /// <summary>
        /// Builds a new button on each call, and args must hold version, which goes into Tag.
        /// AutoSize is off so that the fixed size of 140 by 35 is kept.
        /// </summary>
        public ToolStripButton GetButton(Dictionary<string, object> args)
        {
            return new ToolStripButton
            {
                Text = "RBBL (BB)",
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                Tag = Conversions.ToString(args["version"]),
                Size = new Size(140, 35),
                AutoSize = false,
                ForeColor = Color.Transparent,
                AutoToolTip = false
            };
        }

        // Read Excel file using just ZIP and XML functionality.  No drivers required.
        private (bool Success, List<string[]> Rows, string Account, string Message) NoDriverExcel(string filePath, string[] dateFormats)
        {
            // Turns the first worksheet into string arrays, one for each row that has cells, with
            // each cell at the index of its column. Any exception becomes a failed tuple with null
            // Rows instead of being passed up, including a file that is not a zip or lacks
            // xl/worksheets/sheet1.xml.
            try
            {
                var result = new List<string[]>();
                string account = string.Empty;
                using (ZipArchive archive = ZipFile.OpenRead(filePath))
                {
                    // Load format styles from styles.xml
                    var styleFormats = new Dictionary<string, int>();
                    var stylesEntry = archive.GetEntry("xl/styles.xml");
                    if (stylesEntry != null)
                    {
                        var stylesDoc = new XmlDocument();
                        stylesDoc.Load(stylesEntry.Open());
                        var cellXfs = stylesDoc.GetElementsByTagName("cellXfs");
                        if (cellXfs.Count > 0)
                        {
                            // The position i among the cellXfs xf elements is the style index that
                            // a cell's s attribute refers to. The map is therefore keyed by that
                            // index as text and holds the number format id, and xf entries without
                            // a numeric numFmtId are left out.
                            var xfs = ((XmlElement)cellXfs[0]).GetElementsByTagName("xf");
                            for (int i = 0; i < xfs.Count; i++)
                            {
                                if (int.TryParse(((XmlElement)xfs[i]).GetAttribute("numFmtId"), out int numFmtId))
                                {
                                    styleFormats[i.ToString()] = numFmtId;
                                }
                            }
                        }
                    }

                    // Load shared strings if present
                    var sharedStrings = new List<string>();
                    var sharedStringsEntry = archive.GetEntry("xl/sharedStrings.xml");
                    if (sharedStringsEntry != null)
                    {
                        var sharedDoc = new XmlDocument();
                        sharedDoc.Load(sharedStringsEntry.Open());
                        // Each si entry is one shared string. Rich text splits it into several t
                        // runs, which are joined here. Its position in the list is the index that
                        // cells of type s store.
                        foreach (XmlElement si in sharedDoc.GetElementsByTagName("si").Cast<XmlElement>())
                        {
                            string text = "";
                            foreach (XmlElement t in si.GetElementsByTagName("t").Cast<XmlElement>())
                            {
                                text += t.InnerText;
                            }
                            sharedStrings.Add(text);
                        }
                    }

                    // Read first worksheet
                    var sheetEntry = archive.GetEntry("xl/worksheets/sheet1.xml");
                    var sheetDoc = new XmlDocument();
                    sheetDoc.Load(sheetEntry.Open());
                    var nsmgr = new XmlNamespaceManager(sheetDoc.NameTable);
                    // The worksheet elements are in the SpreadsheetML main namespace, so the XPath
                    // queries need the x prefix bound to it.
                    nsmgr.AddNamespace("x", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");

                    var rows = sheetDoc.SelectNodes("//x:row", nsmgr);
                    foreach (XmlNode row in rows)
                    {
                        var rowList = new List<string>();
                        var cells = row.SelectNodes("x:c", nsmgr);
                        // Holds the column where the next value should go. Worksheets can leave
                        // out empty cells, so gaps are filled with empty strings, and a row with
                        // cells only in A and D becomes value, "", "", value.
                        int expectedIndex = 0;
                        foreach (XmlElement cell in cells)
                        {
                            string cellRef = cell.GetAttribute("r");
                            // A cell without an r attribute gives index -1, so no padding is added
                            // and its value goes to the next position.
                            int currentIndex = GetColumnIndex(cellRef);
                            while (expectedIndex < currentIndex)
                            {
                                rowList.Add("");
                                expectedIndex++;
                            }

                            string value = "";
                            string valueType = cell.GetAttribute("t");
                            string styleId = cell.GetAttribute("s");

                            // A cell of type s holds an index into sharedStrings, and an index
                            // past the end gives an empty value. A cell of type inlineStr joins
                            // its t runs. Any other type takes the raw v text, or null when there
                            // is no v, and null becomes an empty string below.
                            if (valueType == "s")
                            {
                                var v = cell.SelectSingleNode("x:v", nsmgr);
                                if (v != null)
                                {
                                    int sharedIndex = int.Parse(v.InnerText);
                                    value = sharedIndex < sharedStrings.Count ? sharedStrings[sharedIndex] : "";
                                }
                            }
                            else if (valueType == "inlineStr")
                            {
                                foreach (XmlElement t in cell.GetElementsByTagName("t").Cast<XmlElement>())
                                {
                                    value += t.InnerText;
                                }
                            }
                            else
                            {
                                value = cell.SelectSingleNode("x:v", nsmgr)?.InnerText;
                            }

                            // Convert Excel serial date number to DateTime if applicable
                            if (styleFormats.ContainsKey(styleId))
                            {
                                // Only numbers in cells styled with format ids 14 to 22 or 164 are
                                // turned into date text. Other numbers stay as written in the XML,
                                // and a cell with no s attribute or an unknown style is left
                                // alone.
                                int format = styleFormats[styleId];
                                if ((format >= 14 && format <= 22) || format == 164)
                                {
                                    if (double.TryParse(value, out double oaDate))
                                    {
                                        // The serial number is written in the first of dateFormats,
                                        // so that dateFormats can parse it later in any culture.
                                        value = DateTime.FromOADate(oaDate).ToString(dateFormats[0], CultureInfo.CurrentUICulture);
                                    }
                                }

                            }

                            rowList.Add(value ?? "");
                            expectedIndex++;
                        }

                        if (rowList.Count > 0)
                        {
                            // A row whose first cell starts with Account sets account to the text
                            // after the last colon, or to the whole cell when there is no colon,
                            // so the Account Number header itself gives Account Number. The row is
                            // still added to the result.
                            if (rowList[0].StartsWith("Account"))
                            {
                                account = rowList[0].Split(new[] { ':' }).Last().Trim();
                            }
                            result.Add(rowList.ToArray());
                        }
                    }
                }
                // Success can come with zero rows, which LoadFile reports as the file giving no
                // transactions.
                return (true, result, account, "XLSX file read successfully.");
            }
            catch (Exception ex)
            {
                return (false, null, string.Empty, $"Error reading XLSX file: {ex.Message}");
            }
        }

        // Convert Excel column reference to Index
        private int GetColumnIndex(string cellRef)
        {
            // Reads the letters of a reference such as AB12 as a base-26 number with A as 1,
            // ignoring digits and case. A then B gives 1*26+2 = 28, and the last step turns that
            // into 27. A reference with no letters gives -1.
            int colIndex = 0;
            foreach (char c in cellRef.ToUpper().Where(char.IsLetter))
            {
                colIndex = colIndex * 26 + (c - 'A' + 1);
            }
            return colIndex - 1; // 0-based
        }
    }
}
