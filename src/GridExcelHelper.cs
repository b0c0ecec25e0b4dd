using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Stingray.Excel
{
    [ComVisible(true)]
    public class GridExcelHelper
    {
        /// <summary>
        /// Chooses whether GetFileName shows an open dialog or a save dialog.
        /// </summary>
        public enum FileDialogMode
        {
            Open,
            Save
        }

        /// <summary>
        /// Passed to Warning so that a derived class can word the message; the Renamed values mean
        /// a numbered copy was used in place of the chosen file.
        /// </summary>
        public enum WarningReason
        {
            OpenFailed,
            SaveFailed,
            OpenRenamed,
            SaveRenamed
        }

        /// <summary>
        /// Only the cells listed here are written on save, so a derived grid has to call
        /// AddEditedCell for every change the user makes.
        /// </summary>
        List<CellIndex> EditedCellsList = new List<CellIndex>();
        protected string currentFileName;
        protected string currentSheetName;

        public GridExcelHelper()
        {
        }

        public void Init()
        {
            currentFileName = "";
            currentSheetName = "";
            EditedCellsList.Clear();
        }

        public string GetFileName(FileDialogMode mode)
        {
            string fileName = string.Empty;
            FileDialog dlg;

            //open or save a file
            if (mode == FileDialogMode.Open)
            {
                dlg = new OpenFileDialog();
            }
            else
            {
                dlg = new SaveFileDialog();
            }

            dlg.DefaultExt = "xlsx";
            dlg.Filter = "Excel Files (*.xlsx)|*.xlsx";

            DialogResult result = dlg.ShowDialog();
            if (result == DialogResult.OK)
            {
                // The filter does not stop a typed name with another extension, so such names are
                // rejected here.
                if (dlg.FileName.EndsWith(".xlsx"))
                {
                    fileName = dlg.FileName;
                }
                else
                {
                    MessageBox.Show("Invalid File Format.");
                }
            }
            dlg.Dispose();
            return fileName;
        }

        public string LoadGridFromExcelFile(string newFileName, string sheetName, out uint rowMax, out uint colMax)
        {
            string fileName = string.Empty;

            rowMax = 0;
            colMax = 0;

            if (!String.IsNullOrEmpty(newFileName))
                fileName = newFileName;
            else
            {
                fileName = GetFileName(FileDialogMode.Open);
            }

            if (!String.IsNullOrEmpty(fileName))
            {
                ExcelFile excelFile;
                excelFile = new ExcelFile();

                // excelFile was just constructed and is never null, so this block always runs.
                if (excelFile != null)
                {
                    Sheet sheet;
                    sheet = excelFile.OpenFile(fileName, sheetName);

                    if (sheet != null)
                    {
                        // The original name is kept even when a copy was opened, so a later save
                        // goes back to the original file.
                        currentFileName = fileName;

                        //check for renamed/open failure
                        if (!string.IsNullOrEmpty(excelFile.renamedFileName))
                        {
                            Warning(excelFile.renamedFileName, WarningReason.OpenRenamed);
                        }

                        // The grid is cleared only after a successful open, so on failure the
                        // current grid content is kept.
                        ClearGrid();

                        CopyToGrid(excelFile, out rowMax, out colMax);
                    }
                    else
                    {
                        // A sheet the workbook lacks leaves the file open; closing it lets the
                        // next load open the file itself and not a copy.
                        excelFile.currentSpreadSheet?.Close();
                        Warning(excelFile.failedFileName, WarningReason.OpenFailed);
                        return null;
                    }
                }
                // Loading resets the edit list, so edits made before a reload are not saved.
                EditedCellsList.Clear();

            }
            return fileName;
        }
    
        /// <summary>
        /// Uses only references that are present in the file, so empty cells are skipped and rowMax
        /// and colMax are the highest used row and column, 0 for an empty sheet.
        /// </summary>
        public void CopyToGrid(ExcelFile excelFile, out uint rowMax, out uint colMax)
        {
            rowMax = 0;
            colMax = 0;            

            // Using the new document, iterate through all the worksheets
            // and copy the contents to the target WSGrid.
            foreach (Cell cell in excelFile.currentWorkSheet.Descendants<Cell>())
            {
                string cellRef = cell.CellReference;
                uint nDestIdRow = excelFile.RowNumber(cellRef);
                uint nDestIdCol = excelFile.ExcelColumnNameToNumber(excelFile.ColName(cellRef));
                // The sheet is looked up again for every cell; the result is the same each time.
                var sheets = excelFile.currentWorkbookPart.Workbook.Descendants<Sheet>(); 
                Sheet sheet = sheets.Where(s => s.Name == excelFile.currentSheetName).FirstOrDefault();                
                if (sheet != null)
                {
                    string cellvalue = excelFile.ExcelGetCellValue(sheet, cellRef);
                    SetGridValue(nDestIdRow, nDestIdCol, cellvalue);
                }

                rowMax = (rowMax < nDestIdRow) ? nDestIdRow : rowMax;
                colMax = (colMax < nDestIdCol) ? nDestIdCol : colMax;
            }

            // Closes the document, so later reads through excelFile fail; the data must all have
            // been copied into the grid by now.
            excelFile.currentSpreadSheet.Close();
        }

        public virtual void SetGridValue(uint nRow, uint nCol, string value)
        {
            System.Diagnostics.Debug.Assert(false, "Implement SetGridValue function in a derived class.");
        }

        /// <summary>
        /// Writes only the edited cells into the workbook; when the name differs from the loaded
        /// file, the loaded file is copied first so untouched cells are kept.
        /// </summary>
        public string SaveGridToExcelFile(string newFileName, string sheetName)
        {
            // if file doesn't exist until we open the file dialog and ask for a file name
            if (String.IsNullOrEmpty(newFileName))
            {
                newFileName = GetFileName(FileDialogMode.Save);
                if (String.IsNullOrEmpty(newFileName))
                {
                    return null;
                }
            }
            Sheet sheet = null;

            // open the file, create and save with save as
            ExcelFile excelFile;
            excelFile = new ExcelFile();

            // file exists already, but new file name given, do save as
            if (excelFile != null)
            {
                // Instead of looking for changes, we will just save every time the data is saved - 24aug17
                if (newFileName != currentFileName)
                {
                    // save as to a new file
                    sheet = excelFile.SaveAs(currentFileName, newFileName, sheetName);
                    if (sheet != null)
                        currentFileName = newFileName;
                }
                else
                {
                    // save to the existing filename
                    sheet = excelFile.Save(currentFileName, sheetName);
                }

                // got the sheet to update, go ahead and update the rest of the sheet from the grid
                if (sheet != null)
                {
                    // Check for renamed/failed file
                    if (!string.IsNullOrEmpty(excelFile.renamedFileName))
                    {
                        Warning(excelFile.renamedFileName, WarningReason.SaveRenamed);
                    }

                    UpdateExcelFromGrid(sheet, excelFile);
                }
                else
                {
                    // A sheet the workbook lacks leaves the file open; closing it lets the next
                    // save or load reach the file.
                    excelFile.currentSpreadSheet?.Close();
                    Warning(excelFile.failedFileName, WarningReason.SaveFailed);
                    return null;
                }
            }
            return currentFileName;
        }

        public virtual void Warning(string filename, WarningReason reason)
        {
            System.Diagnostics.Debug.Assert(false, "Implement Warning function in a derived class.");
        }

        public virtual void ClearGrid()
        {
            System.Diagnostics.Debug.Assert(false, "Implement ClearGrid function in a derived class.");
        }

       

        /// <summary>
        /// Closing the document saves the edits when AutoSave is on; the SaveAs path has already
        /// saved each edit itself.
        /// </summary>
        public virtual void UpdateExcelFromGrid(Sheet sheet, ExcelFile excelFile)
        {
            // save the grid cells to the excel file
            foreach (CellIndex idx in EditedCellsList)
            {
                string strCellValue = GetGridCellValue(idx.nRow, idx.nCol);
                excelFile.UpdateCell(sheet, strCellValue, idx.nRow, idx.nCol);
            }

            if (excelFile.currentSpreadSheet != null)
            {
                excelFile.currentSpreadSheet.Close();
            }
        }

        public virtual string GetGridCellValue(uint nRow, uint nCol)
        {
            System.Diagnostics.Debug.Assert(false, "Implement GetGridCellValue function in a derived class.");
            return "";
        }        

        public void AddEditedCell(uint row, uint col)
        {
            // Track the edits to the cells
            CellIndex cellIdx = new CellIndex();

            cellIdx.nRow = row;
            cellIdx.nCol = col;
            // CellIndex is a struct, so Contains compares row and column by value and repeated
            // edits to the same cell are stored only once.
            if (!EditedCellsList.Contains(cellIdx))
            {
                EditedCellsList.Add(cellIdx);
            }
        }
    }

    public struct CellIndex
    {
        public uint nRow;
        public uint nCol;
    }
}
