/*
 * Reads a bank statement exported as comma-separated text into a caller-supplied DataTable and
 * hands the statement's summary back to a host through a dictionary. LoadFile treats only lines
 * whose first field parses as a date as transactions, gives each one a per-day sequence ID, and
 * collects parse failures by message instead of stopping. After the file is read it sorts the
 * table's default view and returns the first and last transaction dates. GetButton builds the
 * toolbar button the host shows for this importer.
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
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace CharlesSchwab
{
    /// <summary>
    /// Holds no state of its own; each LoadFile call clears and refills the tables passed in
    /// through args.
    /// </summary>
    public class CharlesSchwab: RBBL.IBasicInterface
    {
        /// <summary>
        /// Expects args to carry "table", "filePath", "currency", "accounts", "defAccount",
        /// "progress" and "payeeTable". It returns null when no transaction row was loaded,
        /// otherwise a summary dictionary.
        /// </summary>
        public Dictionary<string, object> LoadFile(Dictionary<string, object> args)
        {
            DataTable dataTable = (DataTable)args["table"];
            string filePath = Conversions.ToString(args["filePath"]);
            string priCur = Conversions.ToString(args["currency"]);
            DataTable accTable = (DataTable)args["accounts"];
            string defAcc = Conversions.ToString(args["defAccount"]);
            ToolStripStatusLabel progress = (ToolStripStatusLabel)args["progress"];
            // Counts rows per date so each date's IDs restart at 1; the count comes from file
            // order, not from any value in the line.
            Dictionary<DateTime, int> transactionCount = new Dictionary<DateTime, int>();
            DataTable payeeTable = (DataTable)args["payeeTable"];
            // Both tables are emptied first, so rows left from an earlier load never mix with this
            // file.
            dataTable.Rows.Clear();
            accTable.Rows.Clear();
            Dictionary<string, int> errorList = new Dictionary<string, int>();
            string[] fields;
            DateTime result = DateTime.MinValue;
            DataRow dataRow = null;
            using (TextFieldParser textFieldParser = new TextFieldParser(filePath, Encoding.GetEncoding(1252)))
            {
                textFieldParser.HasFieldsEnclosedInQuotes = true;
                textFieldParser.Delimiters = new string[1] { "," };
                while(!textFieldParser.EndOfData)
                {
                    try
                    {
                        fields = textFieldParser.ReadFields();
                        // Header lines and any other line whose first field is not a date in one
                        // of these two formats are skipped without being counted as errors.
                        if(DateTime.TryParseExact(fields[0], new string[2]
                        {
                        "MM/dd/yyyy",
                        "M/d/yyyy"
                        }, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
                        {
                            if(transactionCount.ContainsKey(result))
                            {
                                transactionCount[result]++;
                            }
                            else
                            {
                                transactionCount.Add(result, 1);
                            }
                            dataRow = dataTable.NewRow();
                            dataRow["Date"] = result;
                            // The third row on a given date gets "FITID", that date as yyyyMMdd,
                            // then "003". The D3 format pads to three digits and widens past 999.
                            dataRow["FITID"] = string.Format("FITID{0}{1:D3}", Strings.Format(result, "yyyyMMdd"), transactionCount[result]);
                            dataRow["Memo"] = fields[4];
                            if(!string.IsNullOrEmpty(fields[3].Trim()))
                            {
                                dataRow["Reference"] = fields[3];
                            }
                            if(!string.IsNullOrEmpty(fields[5]))
                            {
                                // A value in column 5 is a withdrawal, so it is negated. Parsing
                                // with NumberStyles.Any under en-US accepts currency symbols and
                                // thousands separators.
                                dataRow["Amount"] = decimal.Multiply(decimal.Parse(fields[5].Trim(), NumberStyles.Any, new CultureInfo("en-US")), decimal.MinusOne);
                                // Any non-blank reference in column 3 makes the row a CHECK,
                                // whichever column holds the amount.
                                dataRow["TRNTYPE"] = (string.IsNullOrEmpty(fields[3].Trim()) ? "DEBIT" : "CHECK");
                                if(!string.IsNullOrEmpty(fields[4].Trim()))
                                {
                                    // Only withdrawals get a payee: the memo, trimmed and cut to
                                    // at most 32 characters.
                                    dataRow["Payee"] = Strings.Left(fields[4].Trim(), 32);
                                }
                            }
                            else if(!string.IsNullOrEmpty(fields[6]))
                            {
                                dataRow["Amount"] = decimal.Parse(fields[6].Trim(), NumberStyles.Any, new CultureInfo("en-US"));
                                dataRow["TRNTYPE"] = (string.IsNullOrEmpty(fields[3].Trim()) ? "CREDIT" : "CHECK");
                            }
                            // A row with neither column 5 nor column 6 filled is still added, with
                            // no Amount or TRNTYPE.
                            dataTable.Rows.Add(dataRow);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure on a line, such as too few fields or an unparsable amount,
                        // is counted under its message so the loop can go on to the next line.
                        ProjectData.SetProjectError(ex);
                        if (errorList.ContainsKey(ex.Message))
                        {
                            errorList[ex.Message]++;
                        }
                        else
                        {
                            errorList.Add(ex.Message, 1);
                        }
                        ProjectData.ClearProjectError();
                    }
                }
            }
            if(dataTable.Rows.Count == 0)
            {
                // With no rows, the status text says whether errors or simply an empty file caused
                // it.
                progress.Text = $"ERROR: {(errorList.Count > 0 ? "Errors encountered loading file" : "File does not contain any transactions.")}";
                if(errorList.Count > 0)
                {
                    StringBuilder stringBuilder = new StringBuilder();
                    Array.ForEach(errorList.Keys.ToArray(), delegate (string x)
                    {
                        stringBuilder.Append(x + " (" + Conversions.ToString(errorList[x]) + ")\r\n");
                    });
                    MessageBox.Show(stringBuilder.ToString(), "Errors loading file.", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    stringBuilder.Length = 0;
                }

                return null;
            }
            // Only the default view is sorted; the rows in the table keep file order.
            dataTable.DefaultView.Sort = "Date, FITID ASC";
            progress.Text = "Ready ...";
            if(errorList.Count > 0)
            {
                StringBuilder stringBuilder = new StringBuilder();
                Array.ForEach(errorList.Keys.ToArray(), delegate (string x)
                {
                    stringBuilder.Append(x + " (" + Conversions.ToString(errorList[x]) + ")\r\n");
                });
                // Errors are still reported when some rows loaded, with a stronger icon than in
                // the no-rows case.
                MessageBox.Show(stringBuilder.ToString(), "Errors loading file.", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                stringBuilder.Length = 0;
            }
            // Column index 1 is read as the date. dates is never empty here because the zero-row
            // case returned above, so First and Last give the statement range.
            List<DateTime> dates = dataTable.Rows.Cast<DataRow>().Select(delegate (DataRow x)
            {
                return Conversions.ToDate(x[1]);
            }).OrderBy(delegate (DateTime q)
            {
                return q;
            })
                .ToList();
            // Rows whose Currency is DBNull are ignored, so multiCurrency is true only when at
            // least two distinct non-null values appear.
            string[] currencies = dataTable.Rows.Cast<DataRow>().Where(delegate (DataRow x)
            {
                return !Information.IsDBNull(x["Currency"]);
            }).Select(delegate (DataRow x)
            {
                return Conversions.ToString(x["Currency"]);
            }).ToList()
                .Distinct().ToArray();
            // acType is always "CR" and accountNumber is always null; priCur echoes the currency
            // passed in.
            return new Dictionary<string, object>
            {
                {
                    "startDate",
                    dates.First()
                },
                {
                    "endDate",
                    dates.Last()
                },

                {
                    "acType",
                    "CR"
                },
                {
                    "multiCurrency",
                    currencies.Count() > 1
                },
                {
                    "priCur",
                    priCur
                },
                {
                    "accountNumber",
                    null
                }
            };
        }

        /// <summary>
        /// Tag carries the version string from args. AutoSize is off so the fixed 140 by 35 size is
        /// kept.
        /// </summary>
        public ToolStripButton GetButton(Dictionary<string, object> args)
        {
            return new ToolStripButton
            {
                Text = "Charles Schwab",
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                Tag = Conversions.ToString(args["version"]),
                Size = new Size(140, 35),
                AutoSize = false,
                ForeColor = Color.Transparent,
                AutoToolTip = false
            };
        }
    }
    /// <summary>
    /// Contract for a statement importer: LoadFile takes named arguments and returns a summary, and
    /// GetButton supplies the toolbar entry, both through string-keyed dictionaries.
    /// </summary>
    public interface IBasicInterface
    {
        Dictionary<string, object> LoadFile(Dictionary<string, object> args);
        ToolStripButton GetButton(Dictionary<string, object> args);
    }
}
