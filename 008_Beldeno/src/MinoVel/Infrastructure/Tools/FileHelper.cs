/*
 * The read helpers reject a null or empty path with ArgumentNullException and report a missing
 * file with FileNotFoundException. Any other error while reading is wrapped in
 * InvalidOperationException, which carries the path and the original exception. WriteToFile
 * appends encoded text, and GetTempPath returns a Temp folder under the working directory,
 * creating it on first use.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace MinoVel.Infrastructure.Tools
{
    public static class FileHelper
    {
        public static string ReadBinaryFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            // The existence check runs before opening, so a file removed in between surfaces as
            // the wrapped InvalidOperationException rather than FileNotFoundException.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("На найден файл", filePath);
            }

            Stream fileStream = null;

            try
            {
                fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read);
                // The buffer is sized from the stream length, and the bytes are returned as Base64
                // text, not raw bytes.
                byte[] fileData = new byte[fileStream.Length];
                fileStream.Read(fileData, 0, fileData.Length);

                return Convert.ToBase64String(fileData);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(string.Format("Ошибка при чтении файла с бинарными данными {0}", filePath), ex);
            }
            finally
            {
                // Errors while closing are swallowed so they cannot replace the result or the
                // exception already being thrown.
                try
                {
                    if (fileStream != null)
                    {
                        fileStream.Close();
                    }
                }
                catch
                {
                }
            }
        }

        public static string ReadStringFile(string filePath, Encoding encoding = null)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("На найден файл", filePath);
            }

            try
            {
                // Defaults to UTF-8 when no encoding is passed; File.ReadAllText also honors a
                // byte order mark found in the file.
                return File.ReadAllText(filePath, encoding ?? Encoding.UTF8);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(string.Format("Ошибка при чтении текстового файла {0}", filePath), ex);
            }
        }

        public static byte[] ReadFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("На найден файл", filePath);
            }

            try
            {
                return File.ReadAllBytes(filePath);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(string.Format("Ошибка при чтении файла {0}", filePath), ex);
            }
        }

        public static void WriteToFile(string content, string filePath, Encoding encoding = null)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            // FileMode.Append creates the file if it is missing and otherwise writes at its end,
            // so repeated calls accumulate content; errors here are not wrapped and propagate
            // unchanged.
            var stream = File.Open(filePath, FileMode.Append, FileAccess.Write);
            var bytes = (encoding ?? Encoding.UTF8).GetBytes(content);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
            stream.Close();
        }

        public static string GetTempPath()
        {
            // Relative to the current working directory, not the system temp folder, so the result
            // changes if the process changes directory.
            var temp = Path.Combine(Directory.GetCurrentDirectory(), "Temp");
            if (!Directory.Exists(temp))
            {
                Directory.CreateDirectory(temp);
            }

            return temp;
        }
    }
}
