/*
 * Holds one row of a two-dimensional array as a flat array of its column values.
 */
namespace MinoVel.Excel {


    public class ExportRow
    {


        public ExportRow(object[,] range, int rowNumber = 0)
        {
            var colCount = range.GetLength(1);
            _columns = new object[colCount];

            for (int i = 0; i < colCount; i++)
            {
                // Values go into a new array, so later changes to range slots don't affect this
                // row.
                _columns[i] = range[rowNumber, i];
            }
        }

        private readonly object[] _columns;
        public object[] Columns { get { return _columns; } }
    }
}
