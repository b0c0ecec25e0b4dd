/*
 * xUnit tests that run GridExcelHelper's load and save against a small workbook, built fresh for
 * each test in its own temporary folder. TestGrid implements the grid callbacks with a
 * string-keyed dictionary and logs each warning as its reason and bare file name. RawCells reads a
 * saved package directly through the Open XML SDK to check cell references, types and stored
 * values. Cells renders a grid's contents as one sorted string for comparison. The tests cover
 * saving only edited cells, saving to another file, building a new workbook, culture-independent
 * numbers, failures on a missing file or sheet, and access through a copy while the file is held
 * open.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Stingray.Excel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace GridExcel.Tests
{
    public class GridExcelTests : IDisposable
    {
        // The caller's part: a grid that keeps its cells in memory and records the warnings.
        class TestGrid : GridExcelHelper
        {
            /// <summary>
            /// Keys are "row,col" strings, for example "3,28" for cell AB3.
            /// </summary>
            public Dictionary<string, string> Cells = new Dictionary<string, string>();
            public List<string> Warnings = new List<string>();

            public override void SetGridValue(uint nRow, uint nCol, string value) { Cells[nRow + "," + nCol] = value; }
            public override string GetGridCellValue(uint nRow, uint nCol) { string v; return Cells.TryGetValue(nRow + "," + nCol, out v) ? v : ""; }
            public override void ClearGrid() { Cells.Clear(); }
            /// <summary>
            /// Only the file name is kept, so the expected warnings do not depend on the random
            /// temp folder.
            /// </summary>
            public override void Warning(string filename, WarningReason reason) { Warnings.Add(reason + " " + Path.GetFileName(filename)); }

            /// <summary>
            /// Stores the value and then registers the cell, the same order the example program
            /// uses for its edits.
            /// </summary>
            public void Edit(uint row, uint col, string value)
            {
                Cells[row + "," + col] = value;
                AddEditedCell(row, col);
            }

            public string Load(string file, string sheet = "Data")
            {
                uint rowMax, colMax;
                return LoadGridFromExcelFile(file, sheet, out rowMax, out colMax);
            }
        }

        /// <summary>
        /// xUnit creates one instance per test, so each test gets its own folder and its own
        /// untouched book.xlsx.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "gridexcel-" + Guid.NewGuid().ToString("N"));
        readonly string book;

        public GridExcelTests()
        {
            Directory.CreateDirectory(dir);
            book = Path.Combine(dir, "book.xlsx");
            // Built with the Open XML SDK itself: a shared string, a number, a boolean and a cell
            // beyond column Z, on sheet "Data".
            using (var doc = SpreadsheetDocument.Create(book, SpreadsheetDocumentType.Workbook))
            {
                var workbookPart = doc.AddWorkbookPart();
                workbookPart.Workbook = new Workbook();
                // Index 0 is "hello" and index 1 is "far". Text saved later is expected to be
                // appended as index 2, which the "s:2" checks look for.
                workbookPart.AddNewPart<SharedStringTablePart>().SharedStringTable = new SharedStringTable(
                    new SharedStringItem(new Text("hello")), new SharedStringItem(new Text("far")));
                var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                // AB3 lies in column 28: A to Z are 1 to 26, AA is 27 and AB is 28, which the load
                // test expects as colMax.
                worksheetPart.Worksheet = new Worksheet(new SheetData(
                    new Row(new Cell { CellReference = "A1", DataType = CellValues.SharedString, CellValue = new CellValue("0") },
                            new Cell { CellReference = "B1", CellValue = new CellValue("2.5") }) { RowIndex = 1 },
                    new Row(new Cell { CellReference = "C2", DataType = CellValues.Boolean, CellValue = new CellValue("1") }) { RowIndex = 2 },
                    new Row(new Cell { CellReference = "AB3", DataType = CellValues.SharedString, CellValue = new CellValue("1") }) { RowIndex = 3 }));
                // "Data" is the sheet name the Load helper uses by default.
                workbookPart.Workbook.AppendChild(new Sheets(new Sheet { Id = workbookPart.GetIdOfPart(worksheetPart), SheetId = 1, Name = "Data" }));
            }
        }

        public void Dispose()
        {
            // Removes the folder recursively, together with every file saved into it, such as
            // "book Copy 1.xlsx".
            Directory.Delete(dir, true);
        }

        // Each cell of the file's first sheet as "REF:TYPE:VALUE", in the order they are written.
        static List<string> RawCells(string path)
        {
            using (var doc = SpreadsheetDocument.Open(path, false))
            {
                // A cell without a DataType is shown as "n", so an untyped number reads like
                // "B1:n:2.5". Shared-string cells show their index, not their text.
                return doc.WorkbookPart.WorksheetParts.First().Worksheet.Descendants<Cell>()
                    .Select(c => c.CellReference + ":" + (c.DataType == null ? "n" : c.DataType.InnerText) + ":" + c.CellValue.Text).ToList();
            }
        }

        static string Cells(TestGrid grid)
        {
            // Sorting the keys makes the string independent of dictionary order.
            return string.Join(" ", grid.Cells.OrderBy(c => c.Key).Select(c => c.Key + "=" + c.Value));
        }

        [Fact]
        public void LoadHandsEveryCellToTheGrid()
        {
            var grid = new TestGrid();
            uint rowMax, colMax;

            Assert.Equal(book, grid.LoadGridFromExcelFile(book, "Data", out rowMax, out colMax));
            // The boolean stored as 1 reaches the grid as "TRUE", and shared-string indices arrive
            // as their text.
            Assert.Equal("1,1=hello 1,2=2.5 2,3=TRUE 3,28=far", Cells(grid));
            Assert.Equal(3u, rowMax);
            Assert.Equal(28u, colMax);
            Assert.Empty(grid.Warnings);
        }

        [Fact]
        public void SaveWritesOnlyTheEditedCellsIntoTheLoadedFile()
        {
            var grid = new TestGrid();
            grid.Load(book);
            grid.Edit(1, 2, "7.25");
            grid.Edit(2, 4, "new");

            Assert.Equal(book, grid.SaveGridToExcelFile(book, "Data"));
            // The edited number stays untyped with its text unchanged. The new text at D2 is
            // stored as shared string 2.
            Assert.Contains("B1:n:7.25", RawCells(book));
            Assert.Contains("D2:s:2", RawCells(book));
            var reloaded = new TestGrid();
            reloaded.Load(book);
            // The unedited cells A1, C2 and AB3 survive the save.
            Assert.Equal("1,1=hello 1,2=7.25 2,3=TRUE 2,4=new 3,28=far", Cells(reloaded));
        }

        [Fact]
        public void SaveAsCopiesTheLoadedWorkbookAndLeavesItUnchanged()
        {
            var other = Path.Combine(dir, "other.xlsx");
            var grid = new TestGrid();
            grid.Load(book);
            grid.Edit(1, 1, "changed");

            Assert.Equal(other, grid.SaveGridToExcelFile(other, "Data"));
            var saved = new TestGrid();
            saved.Load(other);
            Assert.Equal("1,1=changed 1,2=2.5 2,3=TRUE 3,28=far", Cells(saved));
            // Reloading the source file checks that saving to another path left it unchanged.
            var original = new TestGrid();
            original.Load(book);
            Assert.Equal("1,1=hello 1,2=2.5 2,3=TRUE 3,28=far", Cells(original));
        }

        [Fact]
        public void SaveAsWithNothingLoadedMakesAWorkbookWithTheRowInColumnOrder()
        {
            var fresh = Path.Combine(dir, "fresh.xlsx");
            var grid = new TestGrid();
            // The edits are made in reverse column order. The check below expects A1, B1 and AB1,
            // which is column order 1, 2 and 28 rather than insertion order.
            grid.Edit(1, 28, "far");
            grid.Edit(1, 2, "B");
            grid.Edit(1, 1, "A");

            Assert.Equal(fresh, grid.SaveGridToExcelFile(fresh, "Fresh"));
            Assert.Equal(new[] { "A1", "B1", "AB1" }, RawCells(fresh).Select(c => c.Split(':')[0]));
            var loaded = new TestGrid();
            loaded.Load(fresh, "Fresh");
            Assert.Equal("1,1=A 1,2=B 1,28=far", Cells(loaded));
        }

        [Fact]
        public void NumberTypedWithACommaIsSavedInInvariantForm()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // In de-DE the comma is the decimal separator, so "1,5" means one and a half.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                var grid = new TestGrid();
                grid.Load(book);
                grid.Edit(1, 2, "1,5");
                grid.SaveGridToExcelFile(book, "Data");
            }
            finally
            {
                // The culture is restored in finally, so a save that throws cannot leave the
                // thread in de-DE for other code.
                Thread.CurrentThread.CurrentCulture = culture;
            }
            Assert.Contains("B1:n:1.5", RawCells(book));
        }

        [Fact]
        public void MissingFileOrSheetWarnsOpenFailedAndKeepsTheGrid()
        {
            var grid = new TestGrid();
            grid.Edit(1, 1, "kept");

            // Both a missing file and a sheet name the workbook lacks make the load return null.
            Assert.Null(grid.Load(Path.Combine(dir, "missing.xlsx")));
            Assert.Null(grid.Load(book, "Nope"));
            Assert.Equal("1,1=kept", Cells(grid));
            // Loading the right sheet next opens the file itself, not a copy.
            Assert.Equal(book, grid.Load(book));
            // The successful load adds no warning, so only the two failures appear.
            Assert.Equal(new[] { "OpenFailed missing.xlsx", "OpenFailed book.xlsx" }, grid.Warnings);
        }

        [Fact]
        public void SaveToASheetTheWorkbookLacksWarnsSaveFailed()
        {
            var grid = new TestGrid();
            grid.Load(book);
            grid.Edit(1, 1, "x");

            Assert.Null(grid.SaveGridToExcelFile(Path.Combine(dir, "other.xlsx"), "Nope"));
            Assert.Null(grid.SaveGridToExcelFile(book, "Nope"));
            // Saving to the right sheet next writes the file itself, not a copy.
            Assert.Equal(book, grid.SaveGridToExcelFile(book, "Data"));
            // "x" was appended as shared string 2, which shows the earlier failed saves did not
            // stop this one.
            Assert.Contains("A1:s:2", RawCells(book));
            Assert.Equal(new[] { "SaveFailed other.xlsx", "SaveFailed book.xlsx" }, grid.Warnings);
        }

        [Fact]
        public void FailedSaveAsKeepsTheLoadedFileForTheNextSave()
        {
            var grid = new TestGrid();
            grid.Load(book);
            grid.Edit(1, 1, "edit");

            // dir is a folder, so saving a workbook to that path fails. The next save must still
            // write the edit into the loaded book.
            Assert.Null(grid.SaveGridToExcelFile(dir, "Data"));
            Assert.Equal(book, grid.SaveGridToExcelFile(book, "Data"));
            var reloaded = new TestGrid();
            reloaded.Load(book);
            Assert.Equal("edit", reloaded.Cells["1,1"]);
        }

        [Fact]
        public void FileHeldOpenIsLoadedAndSavedThroughACopy()
        {
            var copy = Path.Combine(dir, "book Copy 1.xlsx");
            var grid = new TestGrid();
            // The stream reads with FileShare.Read, so other opens that need write access fail
            // while it is held.
            using (new FileStream(book, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The load reports the requested path even though the warning names the copy it
                // used.
                Assert.Equal(book, grid.Load(book));
                Assert.Equal("1,1=hello 1,2=2.5 2,3=TRUE 3,28=far", Cells(grid));
                grid.Edit(1, 1, "edit");
                grid.SaveGridToExcelFile(book, "Data");
            }

            Assert.Equal(new[] { "OpenRenamed book Copy 1.xlsx", "SaveRenamed book Copy 1.xlsx" }, grid.Warnings);
            Assert.Contains("A1:s:2", RawCells(copy));
            // The original still holds "hello" as shared string 0 at A1, while the edit went into
            // the copy.
            Assert.Contains("A1:s:0", RawCells(book));
        }
    }
}
