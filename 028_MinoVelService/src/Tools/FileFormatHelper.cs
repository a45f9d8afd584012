/*
 * Builds a semicolon-separated CSV export of archived property values in Windows-1251 encoding.
 * ConvertToCsv writes a header row, then sorts each property's values newest first and formats
 * them in chunks, handing each chunk to a temporary file so that one string does not hold the
 * whole export. The file's bytes are returned and the file is deleted. ReplaceScvDelimeter turns
 * semicolons inside field text into commas so that fields stay aligned.
 */
namespace MinoVel.Service.Tools
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Globalization;
    using System.Linq;
    using System.IO;
    using Beldeno.Tools;
    using MinoVel.Service.ViewModels.Read;
    using MinoVel.Infrastructure.Tools;



    public static class FileFormatHelper
    {
        private const string CsvDelimeter = ";";
        private const string OutputDateFormat = "dd/MM/yyyy HH:mm:ss:fff";
        


        public static byte[] ConvertToCsv (IEnumerable<ArchivePropViewModel> props, int timeZoneMinutes)
        {
            var result = "";


            result += "Название свойства;";
            result += "Значение;";
            result += "Качество;";
            result += "Дата создания;";
            result += "Дата миллисекундами;";
            result += "\n";


            var tempFileName = Path.Combine (FileHelper.GetTempPath(), Guid.NewGuid().ToString() + ".tmp");

            foreach (var archivePropViewModel in props)
            {
                // A property with more than 1000 values is cut into 1000-value chunks; after each
                // chunk's text is written, result is cleared, so only one chunk is held in memory.
                var splitList = Split(archivePropViewModel.Values.OrderByDescending(v=>v.CreationTime).ToList(), 1000);
                foreach (var x in splitList)
                {
                    var resultList = Split(x, 100);
                    result += string.Join("\n", resultList.AsParallel().Select(v=>v.Aggregate (string.Empty,
                        (r, valueReadModel) =>
                        {
                            r += ReplaceScvDelimeter (archivePropViewModel.Name, ",") + ";";

                            // Doubles use the invariant culture, so 3.5 is written with a dot
                            // whatever the server culture.
                            if (valueReadModel.Value is double)
                            {
                                r += ReplaceScvDelimeter (((double) valueReadModel.Value)
                                    .ToString (CultureInfo.InvariantCulture), ",") + ";";
                            }
                            else if (valueReadModel.Value != null)
                            {
                                r += ReplaceScvDelimeter (valueReadModel.Value.ToString(), ",") + ";";
                            }
                            else
                            {
                                r += ";";
                            }

                            r += ReplaceScvDelimeter (valueReadModel.QualityDesc, ",") + ";";

                            if (valueReadModel.CreationTime.HasValue)
                            {
                                // The time is shifted by timeZoneMinutes before formatting, for
                                // example 10:00:00 with 180 becomes 13:00:00; the next field holds
                                // the same shifted time as a Windows file time.
                                r += ReplaceScvDelimeter ((valueReadModel.CreationTime.Value.AddMinutes (timeZoneMinutes))
                                    .ToString (OutputDateFormat), ",") + ";";
                                r += ReplaceScvDelimeter ((valueReadModel.CreationTime.Value.AddMinutes (timeZoneMinutes))
                                    .ToFileTime().ToString(), ",") + ";";
                            }
                            else
                            {
                                r += ";";
                            }

                            r += "\n";

                            return r;
                        }
                    )));
                    // Every chunk goes to the same temporary path, and result is then emptied for
                    // the next chunk.
                    FileHelper.WriteToFile (result, tempFileName, Encoding.GetEncoding("Windows-1251"));
                    result = string.Empty;
                }
            }

                
            if (tempFileName != null)
            {
                try
                {
                    return FileHelper.ReadFile (tempFileName);
                }
                finally
                {
                    // The temporary file is deleted even if reading it throws.
                    File.Delete (tempFileName);
                }
            }
            return Encoding.GetEncoding("Windows-1251").GetBytes (result);
        }

        private static List<List<T>> Split<T>(List<T> source, int pieceCnt)
        {
            var result = new List<List<T>>();
            // Only lists longer than 1000 items are cut, whatever pieceCnt is: 2500 items with
            // pieceCnt 1000 give pieces of 1000, 1000 and 500, while 800 items stay one list.
            if (source.Count > 1000)
            {
                for (int i = 0; i < source.Count; i+= pieceCnt)
                {
                    result.Add( source.Skip(i).Take(pieceCnt).ToList());
                }
            }
            else
            {
                result.Add(source);
            }
            return result;
        }

        public static string ReplaceScvDelimeter(string source, string replaceVal)
        {
            // Null or empty input is returned unchanged.
            if (!string.IsNullOrEmpty(source))
            {
                return source.Replace(CsvDelimeter, replaceVal);
            }
            return source;
        }
    }
}
