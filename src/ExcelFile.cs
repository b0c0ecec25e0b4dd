using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Stingray.Excel
{
    /// <summary>
    /// Wraps one open workbook at a time; every current* member is reassigned by OpenFile, Save and
    /// SaveAs, so an instance is not meant to hold two documents.
    /// </summary>
    public class ExcelFile
    {
        public SpreadsheetDocument currentSpreadSheet { get; set; }
        public WorkbookPart currentWorkbookPart { get; set; }
        public Worksheet currentWorkSheet { get; set; }
        public string currentSheetName { get; set; }

        public string failedFileName { get; set; }
        public string renamedFileName { get; set; }

        public Stream currentFileStream { get; set; }

        protected SharedStringTablePart currentSharedStringTablePart = null;

        public ExcelFile()
        {
        }

        /// <summary>
        /// Reports true for any IOException, so a missing file or a bad path counts as locked and
        /// sends OpenFile down the copy path.
        /// </summary>
        public static bool IsFileLocked(FileInfo file)
        {
            FileStream stream = null;

            try
            {
                // FileShare.None fails if any other handle is open on the file, even a read-only
                // one.
                stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }

            //file is not locked
            return false;
        }

        /// <summary>
        /// Tries "name Copy 1.xlsx" up to "name Copy 9.xlsx", deleting any existing copy first, and
        /// opens the first one that succeeds read-only.
        /// </summary>
        public virtual Sheet CopyFileAndOpen(string fileName, string sheetName)
        {
            // Create a copy of the file and open
            string fileWithoutExt = fileName.Replace(".xlsx", "");
            // The loop stops before ct reaches 10, so at most nine names are tried.
            int ct = 1;
            bool copyOpened = false;

            while (copyOpened == false && ct < 10)
            {
                string newFile = $"{fileWithoutExt} Copy {ct}.xlsx";

                // Copy file
                try
                {
                    if (System.IO.File.Exists(newFile))
                    {
                        System.IO.File.Delete(newFile);
                    }

                    System.IO.File.Copy(fileName, newFile);

                    currentSpreadSheet = SpreadsheetDocument.Open(newFile, false, new OpenSettings() { AutoSave = false });

                    // Callers test renamedFileName to learn that the data came from a copy and not
                    // the chosen file.
                    renamedFileName = newFile;
                    copyOpened = true;
                }
                catch (IOException)
                {
                    ct++;
                    continue;
                }
            }

            // All nine attempts failed; failedFileName holds the original name for the warning.
            if (copyOpened == false)
            {
                failedFileName = fileName;
                return null;
            }

            // Get the workbook and sheet
            return GetWorkSheet(fileName, sheetName);
        }

        public virtual Sheet OpenFile(string fileName, string sheetName)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(fileName);

                if (IsFileLocked(fileInfo) == false)
                {
                    currentSpreadSheet = SpreadsheetDocument.Open(fileName, false, new OpenSettings() { AutoSave = false });
                }
                else
                {
                    return CopyFileAndOpen(fileName, sheetName);
                }

            }
            catch (IOException)
            {
                // Opening can still fail after the lock test passes if another process takes the
                // file in between, so this falls back to a copy as well.
                return CopyFileAndOpen(fileName, sheetName);
            }

            return GetWorkSheet(fileName, sheetName);
        }

        private Sheet GetWorkSheet(string fileName, string sheetName)
        {
            currentWorkbookPart = currentSpreadSheet.WorkbookPart;
            // Sheet names are matched exactly, case included; a missing name yields null and not
            // an exception.
            Sheet workbookSheet = currentWorkbookPart.Workbook.Descendants<Sheet>().Where(s => s.Name == sheetName).FirstOrDefault();

            if (workbookSheet == null)
            {
                failedFileName = fileName;
                return null;
            }

            // The Sheet element only holds a relationship id; the worksheet content lives in the
            // part it points to.
            currentWorkSheet = ((WorksheetPart)currentWorkbookPart.GetPartById(workbookSheet.Id)).Worksheet;
            currentSheetName = sheetName;
            return workbookSheet;
        }

        /// <summary>
        /// Opens the file itself read-write; if it is locked, edits go to a numbered copy and the
        /// original is left unchanged.
        /// </summary>
        public virtual Sheet Save(string fileName, string sheetName)
        {
            // Open the document for editing.
            try
            {
                // This overload uses the default OpenSettings, so AutoSave stays on and edits are
                // written when the document is closed.
                currentSpreadSheet = SpreadsheetDocument.Open(fileName, true);
            }
            catch (IOException)
            {
                // Save a new copy of the file
                string fileWithoutExt = fileName.Replace(".xlsx", "");
                int ct = 1;
                bool copyOpened = false;

                while (copyOpened == false && ct < 10)
                {
                    string newFile = $"{fileWithoutExt} Copy {ct}.xlsx";

                    // Copy file
                    try
                    {
                        if (System.IO.File.Exists(newFile))
                        {
                            System.IO.File.Delete(newFile);
                        }

                        System.IO.File.Copy(fileName, newFile);

                        // Later UpdateCell calls write into this copy, and it is saved when
                        // UpdateExcelFromGrid closes the document.
                        currentSpreadSheet = SpreadsheetDocument.Open(newFile, true);

                        renamedFileName = newFile;
                        copyOpened = true;
                    }
                    catch (IOException)
                    {
                        ct++;
                        continue;
                    }
                }

                if (copyOpened == false)
                {
                    failedFileName = fileName;
                    return null;
                }
            }

            return GetWorkSheet(fileName, sheetName);
        }

        /// <summary>
        /// An empty fileName means the grid was never loaded from a workbook, so a blank workbook
        /// with one sheet is created; otherwise fileName is copied to newFileName and edited there.
        /// </summary>
        public virtual Sheet SaveAs(string fileName, string newFileName, string sheetName)
        {
            Sheet workbookSheet = null;

            // Make sure the destination folder exists
            string directory = Path.GetDirectoryName(newFileName);
            // A bare file name gives an empty directory, meaning the current folder, so nothing is
            // created.
            if (!String.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Open the file for editing.
            if (String.IsNullOrEmpty(fileName))
            {
                // Create a file if it doesn't exist
                try
                {
                    currentSpreadSheet = SpreadsheetDocument.Create(newFileName, SpreadsheetDocumentType.Workbook);
                }
                catch (Exception)
                {
                    failedFileName = newFileName;
                    return null;
                }

                // Creating the document can add default parts; removing them all lets
                // SetNewSpreadSheet build the workbook from nothing.
                currentSpreadSheet.DeleteParts(currentSpreadSheet.GetPartsOfType<OpenXmlPart>());
                workbookSheet = SetNewSpreadSheet(newFileName, sheetName);
            }
            else
            {
                // From existing Excel file
                try
                {
                    // Copy to Excel File
                    if (System.IO.File.Exists(newFileName))
                    {
                        // File.Copy without overwrite throws if the target exists, so an existing
                        // file is deleted first.
                        System.IO.File.Delete(newFileName);
                    }

                    System.IO.File.Copy(fileName, newFileName);
                    // AutoSave is off here, so the cell edits have to be saved to their parts
                    // explicitly.
                    currentSpreadSheet = SpreadsheetDocument.Open(newFileName, true, new OpenSettings() { AutoSave = false }); //open as read-write

                    var sheets = currentSpreadSheet.WorkbookPart.Workbook.Descendants<Sheet>();

                    workbookSheet = sheets.Where(s => s.Name == sheetName).FirstOrDefault();
                }
                catch (Exception)
                {
                    failedFileName = newFileName;
                    return null;
                }

                // The copy has already been made, but it holds no sheet of this name, so the save
                // is reported as failed.
                if (workbookSheet == null)
                {
                    failedFileName = newFileName;
                    return null;
                }

                currentWorkbookPart = currentSpreadSheet.WorkbookPart;
                // This may be null when the workbook has no strings; InsertSharedStringItem adds
                // the part when it is first needed.
                currentSharedStringTablePart = currentWorkbookPart.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();
                currentWorkSheet = ((WorksheetPart)currentWorkbookPart.GetPartById(workbookSheet.Id)).Worksheet;
            }

            return workbookSheet;
        }

        private Sheet SetNewSpreadSheet(string newFileName, string sheetName)
        {
            // Add a WorkbookPart to the document.
            currentWorkbookPart = currentSpreadSheet.AddWorkbookPart();
            // Builds the minimum a valid workbook needs: a shared string table, one worksheet with
            // empty SheetData, and a Sheets list that points to it.
            currentWorkbookPart.Workbook = new Workbook();
            currentSharedStringTablePart = currentSpreadSheet.WorkbookPart.AddNewPart<SharedStringTablePart>();
            currentSharedStringTablePart.SharedStringTable = new SharedStringTable();
            currentSharedStringTablePart.SharedStringTable.Save();

            // Add a WorksheetPart to the WorkbookPart.
            WorksheetPart worksheetPart = currentWorkbookPart.AddNewPart<WorksheetPart>();
            worksheetPart.Worksheet = new Worksheet(new SheetData());

            // Add Sheets to the Workbook.
            Sheets sheets = currentWorkbookPart.Workbook.AppendChild(new Sheets());

            // Append a new worksheet and associate it with the workbook.
            Sheet workbookSheet = new Sheet()
            {
                Id = currentSpreadSheet.WorkbookPart.GetIdOfPart(worksheetPart),
                SheetId = 1,
                Name = sheetName
            };
            sheets.Append(workbookSheet);
            currentWorkbookPart.Workbook.Save();
            // Reloads through GetWorkSheet so that currentWorkSheet and currentSheetName are set
            // the same way as for an opened file.
            return GetWorkSheet(newFileName, sheetName);
        }

        /// <summary>
        /// Any value that parses as a double is stored as a number, so "007" becomes 7 in the file;
        /// everything else goes to the shared string table.
        /// </summary>
        public void UpdateCell(Sheet sheet, string value, uint nRow, uint nCol)
        {
            // Throws on a null value; a grid cell has to give back at least an empty string.
            value = value.Trim();
            // Verify if the string should be saved as a string instead of a number.

            bool isString = false;
            double d;
            // Parsing uses the current culture, so "1,5" parses as a number under a comma-decimal
            // culture; a number is written in invariant form, so the file holds 1.5.
            isString = !double.TryParse(value, out d);
            if (!isString)
                value = d.ToString("R", CultureInfo.InvariantCulture);

            var columnName = ColumnNameFromIndex(nCol);
            // Grid rows and columns are 1-based, the same as the sheet; for example row 3, column
            // 28 gives "AB3".
            var cellRef = columnName + nRow.ToString();
            UpdateValue(sheet, cellRef, value, isString);
        }

        public bool UpdateValue(Sheet sheet, string cellRef, string value, bool isString)
        {
            bool success = false;
            if (sheet != null)
            {
                // The sheet argument must be non-null, but cells are always written into
                // currentWorkSheet.
                Worksheet workSheet = ((WorksheetPart)currentWorkbookPart.GetPartById(sheet.Id)).Worksheet;

                // Get the cell to update; if it does not exist, create it.
                Cell theCell = FindCellInWorksheet(cellRef);

                if (isString == true)
                {
                    // Add the text to the SharedStringTabel
                    var stringId = InsertSharedStringItem(value);
                    // A shared string cell stores the index of its table entry as its value, not
                    // the text.
                    theCell.CellValue = new CellValue(stringId.ToString());
                    theCell.DataType = new EnumValue<CellValues>(CellValues.SharedString);
                }
                else
                {
                    theCell.CellValue = new CellValue(value);
                    theCell.DataType = new EnumValue<CellValues>(CellValues.Number);
                }

                // Save the worksheet.
                currentWorkSheet.Save();
                success = true;
            }

            return success;
        }

        /// <summary>
        /// Returns the zero-based index of value in the shared string table, appending it when it
        /// is missing; the search is linear, so each insert costs the size of the table.
        /// </summary>
        private int InsertSharedStringItem(string value)
        {
            int index = 0;
            bool isFound = false;

            currentSharedStringTablePart = currentWorkbookPart.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();
            if (currentSharedStringTablePart == null)
            {
                currentSharedStringTablePart = currentWorkbookPart.AddNewPart<SharedStringTablePart>();
            }

            SharedStringTable sharedStringTable = currentSharedStringTablePart.SharedStringTable;
            if (sharedStringTable == null)
            {
                sharedStringTable = new SharedStringTable();
                currentSharedStringTablePart.SharedStringTable = sharedStringTable;
            }

            // Iterate through all the items in the SharedStringTable. If the text already exists, return its index.
            foreach (SharedStringItem item in sharedStringTable.Elements<SharedStringItem>())
            {
                if (item.InnerText == value)
                {
                    isFound = true;
                    break;
                }
                // When nothing matches, index ends equal to the count of items, which is the
                // position the new item gets.
                index++;
            }

            // The text does not exist in the part. Create the SharedStringItem.
            if (!isFound)
            {
                sharedStringTable.AppendChild(new SharedStringItem(new DocumentFormat.OpenXml.Spreadsheet.Text(value)));
                sharedStringTable.Save();
            }

            return index;
        }

        // Given a cell reference, the function retrieves the
        // specified Cell from the SheetData that is generated by the Open XML SDK.
        //
        // If an existing Cell cannot be found, a new Cell is added to the SheetData in the proper location. 
        //
        private Cell FindCellInWorksheet(string cellRef)
        {
            SheetData sheetData = currentWorkSheet.GetFirstChild<SheetData>();
            Cell theCell = null;
            uint rowIndex = GetRowIndex(cellRef);
            Row row = GetRow(sheetData, rowIndex);

            // Find the column - cellRef is the string name of the column e.g. M34
            Cell refCell = row.Elements<Cell>().Where(c => c.CellReference.Value == cellRef).FirstOrDefault();

            if (refCell != null)
            {
                theCell = refCell;
            }
            else
            {
                theCell = CreateCell(row, cellRef);
            }

            return theCell;
        }

        // Add a cell with the specified address to a row.
        private Cell CreateCell(Row row, String address)
        {
            // Inserts in front of the first cell of a greater column, so that references stay in
            // order.
            Cell cellResult;
            Cell refCell = null;

            // Cells must be in sequential order according to CellReference. Fetch the two columns (that we are interested in) - Uppercase.
            // Loop until cellReference (the destination column) is greater than cell.CellReference.Value (where we are)
            // If the instance is not found, a negative number will be returned.
            // Thank you, MS - https://msdn.microsoft.com/en-us/library/k16b30za(v=vs.110).aspx.
            var cells = row.Elements<Cell>();
            foreach (Cell cell in cells)
            {
                if (ExcelColumnNameToNumber(ColName(cell.CellReference.Value)) > ExcelColumnNameToNumber(ColName(address)))
                {
                    refCell = cell;
                    break;
                }
            }

            cellResult = new Cell();
            cellResult.CellReference = address;
            // When refCell is null, InsertBefore places the new cell at the end of the row.
            row.InsertBefore(cellResult, refCell);
            
            return cellResult;
        }

        // Get the index of a Row with the specified address from a SheetData object.
        private uint GetRowIndex(String address)
        {
            string rowPart;
            UInt32 l;
            UInt32 result = 0;

            for (int i = 0; i < address.Length; i++)
            {
                if (UInt32.TryParse(address.Substring(i, 1), out l))
                {
                    rowPart = address.Substring(i, address.Length - i);
                    if (UInt32.TryParse(rowPart, out l))
                    {
                        result = l;
                        break;
                    }
                }
            }
            return result;
        }

        // Look for the row in SheetData. If the row does not exist, create it.
        private Row GetRow(SheetData sheetData, UInt32 rowIndex)
        {
            Row refRow = null;
            var row = sheetData.Elements<Row>().Where(r => r.RowIndex == rowIndex).FirstOrDefault();
            if (row == null)
            {
                row = new Row();
                row.RowIndex = rowIndex;

                // Before adding the row to SheetData, look for its position - important!
                if (sheetData.HasChildren)
                {
                    var results = sheetData.Elements<Row>().Where(r => r.RowIndex > rowIndex);
                    if (results.Count() > 0)
                        refRow = results.First();
                }

                if (refRow != null)
                {
                    sheetData.InsertBefore(row, refRow);
                }
                else
                {
                    sheetData.Append(row);
                }
            }
            return row;
        }

        /// <summary>
        /// Converts a 1-based index to letters with no zero digit, for example 28 gives "AB" and 0
        /// gives an empty string.
        /// </summary>
        public static string ColumnNameFromIndex(uint columnIndex)
        {
            uint remainder;
            string columnName = "";

            while (columnIndex != 0)
            {
                remainder = (columnIndex - 1) % 26;
                columnName = Convert.ToChar(65 + remainder).ToString() + columnName;
                // Subtracting the remainder before dividing moves to the next letter; for 28 the
                // remainder is 1, then (28-1)/26 = 1, which gives "A".
                columnIndex = (columnIndex - remainder) / 26;
            }

            return columnName;
        }

        public uint RowNumber(string CellReference)
        {
            // Takes off the column letters; throws if the rest is not a number.
            string n = CellReference.Replace(ColName(CellReference), "");
            return uint.Parse(n);
        }

        public string ColName(string CellReference)
        {
            // IndexOfAny returns -1 for a reference with no digits, and Remove then throws.
            int i = CellReference.IndexOfAny("0123456789".ToCharArray());
            return CellReference.Remove(i);
        }

        // US1255 - Import / export to / from csv and Excel files supporting left arrow & Enter key behavior

        // this seems backwards (to me at least) but this is how it Excel works.
        //  index = 1 means A
        //  index = 2 means B
        // etc...

        public uint ExcelColumnNameToNumber(string columnName)
        {
            if (string.IsNullOrEmpty(columnName)) throw new ArgumentNullException("columnName");
            columnName = columnName.ToUpperInvariant();
            uint sum = 0;

            for (int i = 0; i < columnName.Length; i++)
            {
                sum *= 26;
                sum += (uint)(columnName[i] - 'A' + 1);
            }

            return sum;
        }

        /// <summary>
        /// Given a Sheet and a Cell reference
        /// return the string value of the Cell e.g. ExcelGetCellValue(sheet, "C19")
        /// </summary>
        /// <param name="theSheet"></param>
        /// <param name="cellRef"></param>
        /// <returns></returns>
        public string ExcelGetCellValue(Sheet theSheet, string cellRef)
        {
            string value = null;

            WorksheetPart worksheetPart = (WorksheetPart)currentWorkbookPart.GetPartById(theSheet.Id);

            IEnumerable<Cell> cellList = worksheetPart.Worksheet.Descendants<Cell>();
            Cell theCell = cellList.Where(c => c.CellReference == cellRef).FirstOrDefault();

            if ((theCell != null) && (theCell.CellValue != null))
            {
                value = theCell.CellValue.Text;

                if (theCell.DataType != null)
                {
                    switch (theCell.DataType.Value)
                    {
                        case CellValues.SharedString:
                            // get the shared string text (every cell may not be in the shared string table)
                            SharedStringTablePart sstPart = currentWorkbookPart.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();
                            if (sstPart != null)
                            {
                                // The stored value is the index into the shared string table;
                                // InnerText joins any rich text runs.
                                value = sstPart.SharedStringTable.ElementAt(int.Parse(value)).InnerText;
                            }
                            break;

                        case CellValues.Boolean:   // 135194 - return the Boolean value
                            // Any boolean value other than "0" is shown as TRUE.
                            switch (value)  //Convert boolean value returned by excel
                            {
                                case "0":
                                    value = "FALSE";
                                    break;
                                default:
                                    value = "TRUE";
                                    break;
                            }
                            break;
                    }
                }
            }

            return value;
        }
    }
}
