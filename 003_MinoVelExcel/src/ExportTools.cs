using OfficeOpenXml;
using System.IO;

namespace MinoVel.Excel
{
    public static class ExportTools
    {
        

        public static bool TryExportExcelSheet(byte[] bytes, int sheet, out ExportRange excelMold)
        {
            excelMold = null;
            using (var ms = new MemoryStream(bytes))
            {

                try
                {
                    ExcelPackage package = new ExcelPackage(ms);
                    //we have a file... it might not work, but it's there

                    if (sheet <= 0)
                    {
                        sheet = 1;
                    }

                    ExcelWorksheet worksheet = package.Workbook.Worksheets[sheet];

                    // Any exception while opening, selecting or casting ends in the catch and
                    // makes the call return false.
                    excelMold = new ExportRange((object[,])worksheet.Cells.Value);
                    package.Dispose();
                }


                //this is how we determine if the file is a valid file or not

                catch
                {
                    ms.Close();
                    return false;
                }

                ms.Close();
            }
            return true;
        }

        
    }
}
