/*
 * Splits a two-dimensional cell array into ExportRow objects, one per first-dimension index.
 */
namespace MinoVel.Excel {
    

    public class ExportRange
    {


        public ExportRange(object[,] range)
        {
            var rowCount = range.GetLength(0);
            _rows = new ExportRow[rowCount];
            for (int i = 0; i < rowCount; i++)
            {
                // Passes i as the row number; a range with zero rows leaves Rows empty.
                Rows[i] = new ExportRow(range, i);
            }
        }


        private readonly ExportRow[] _rows;


        public ExportRow[] Rows { get { return _rows; } }


    }


}
