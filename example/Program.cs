/*
 * A command-line driver for GridExcelHelper that loads a worksheet into an in-memory grid, applies
 * edits and saves. MemoryGrid supplies the grid callbacks and Main calls them through the helper.
 * The first argument names the sheet and the second the workbook to load, or - to skip loading.
 * The third is the output file, and any further ROW,COL=VALUE arguments are edits. Each edit is
 * stored with SetGridValue and then registered with AddEditedCell before SaveGridToExcelFile runs.
 * The exit code is 2 for too few arguments, 1 when load or save returns null, and 0 otherwise.
 */
using Stingray.Excel;
using System;
using System.Collections.Generic;

namespace GridExcel.Example
{
    /// <summary>
    /// The caller's part: a grid that keeps its cells in memory.
    /// </summary>
    public class MemoryGrid : GridExcelHelper
    {
        /// <summary>
        /// Tuple keys compare by row and then by column, so the listing in Main runs row by row,
        /// left to right.
        /// </summary>
        public SortedDictionary<Tuple<uint, uint>, string> Cells = new SortedDictionary<Tuple<uint, uint>, string>();

        public override void SetGridValue(uint nRow, uint nCol, string value)
        {
            Cells[Tuple.Create(nRow, nCol)] = value;
        }

        public override string GetGridCellValue(uint nRow, uint nCol)
        {
            string value;
            // An absent cell reads as an empty string, not null.
            return Cells.TryGetValue(Tuple.Create(nRow, nCol), out value) ? value : "";
        }

        public override void ClearGrid()
        {
            Cells.Clear();
        }

        public override void Warning(string filename, WarningReason reason)
        {
            Console.WriteLine($"{reason}: {filename}");
        }
    }

    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: GridExcel.Example.exe SHEET IN [OUT [ROW,COL=VALUE ...]]   (IN \"\" opens a dialog, - loads nothing)");
                return 2;
            }

            MemoryGrid grid = new MemoryGrid();
            // With "-" the save starts from an empty grid holding only the edits given.
            if (args[1] != "-")
            {
                uint rowMax, colMax;
                string loaded = grid.LoadGridFromExcelFile(args[1], args[0], out rowMax, out colMax);
                // Prints before the result is checked, so a failed load still shows whatever the
                // grid holds.
                foreach (var cell in grid.Cells)
                {
                    Console.WriteLine($"{cell.Key.Item1},{cell.Key.Item2}={cell.Value}");
                }
                if (loaded == null)
                {
                    Console.WriteLine("load failed");
                    return 1;
                }
                Console.WriteLine($"loaded {loaded}: rowMax={rowMax} colMax={colMax}");
            }

            if (args.Length > 2)
            {
                // Edits start at index 3 because index 2 is the output path.
                for (int i = 3; i < args.Length; i++)
                {
                    // For "3,28=far", comma is 1 and equals is 4, so the row is "3", the column is
                    // the two characters from index 2, "28", and the value is "far".
                    int comma = args[i].IndexOf(',');
                    int equals = args[i].IndexOf('=');
                    uint row = uint.Parse(args[i].Substring(0, comma));
                    uint col = uint.Parse(args[i].Substring(comma + 1, equals - comma - 1));
                    grid.SetGridValue(row, col, args[i].Substring(equals + 1));
                    grid.AddEditedCell(row, col);
                }

                string saved = grid.SaveGridToExcelFile(args[2], args[0]);
                Console.WriteLine(saved == null ? "save failed" : $"saved {saved}");
                return saved == null ? 1 : 0;
            }
            return 0;
        }
    }
}
