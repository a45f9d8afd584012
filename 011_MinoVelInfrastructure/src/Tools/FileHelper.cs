/*
 * Reads a whole file either as a Base64 string of its bytes or as text in a given encoding, UTF-8
 * by default. Both methods check the path before reading. A null or empty path throws
 * ArgumentNullException and a missing file throws FileNotFoundException. Errors raised during the
 * read itself are wrapped in InvalidOperationException that names the path.
 */
using System;
using System.IO;
using System.Text;

namespace MinoVel.Infrastructure.Tools
{
	public static class FileHelper
	{
	    /// <summary>
        /// Возвращает данные, содержащиеся в файле, в виде строки в кодировке Base64
        /// </summary>
        /// <param name="filePath">Путь к файлу</param>
        /// <exception cref="InvalidOperationException">При ошибке чтения файла</exception>
	    public static string ReadBinaryFile(string filePath)
	    {
            // These checks sit outside the try, so their exceptions reach the caller unwrapped.
            if(string.IsNullOrEmpty(filePath)) throw new ArgumentNullException("filePath");
            if(!File.Exists(filePath))
            {
                throw new FileNotFoundException("На найден файл", filePath);
            }

            Stream stream = null;
	        try
	        {
	            stream = File.Open(filePath, FileMode.Open, FileAccess.Read);
	            // The buffer is sized from the stream length, so an empty file gives an empty
	            // Base64 string.
	            var bytes = new byte[stream.Length];
	            stream.Read(bytes, 0, bytes.Length);
	            return Convert.ToBase64String(bytes);
	        }
	        catch(Exception e)
	        {
	            // Any read failure is wrapped here, including a failure to open the file, such as
	            // a file removed after the Exists check or denied access.
	            throw new InvalidOperationException(string.Format("Ошибка при чтении файла с бинарными данными {0}", filePath), e);
	        }
	        finally
	        {
	            // Errors from closing are swallowed so they do not replace the returned value or
	            // the wrapped exception.
	            try
	            {
	                if(stream != null)
	                {
                        stream.Close();
	                }
	            }
	            catch
	            {
	                 // ignored
	            }
	        }
	    }

        /// <summary>
        /// Возвращает содержимое файла в виде строки
        /// </summary>
        /// <param name="filePath">Путь к файлу</param>
        /// <param name="encoding">Кодировка файла</param>
        /// <exception cref="InvalidOperationException">При ошибке чтения файла</exception>
        public static string ReadStringFile(string filePath, Encoding encoding = null)
        {
            if(string.IsNullOrEmpty(filePath)) throw new ArgumentNullException("filePath");
            if(!File.Exists(filePath))
            {
                throw new FileNotFoundException("На найден файл", filePath);
            }

            // A null encoding falls back to UTF-8.
            if(encoding == null)
            {
                encoding = Encoding.UTF8;
            }

            try
            {
                var text = File.ReadAllText(filePath, encoding);
                return text;
            }
            catch(Exception e)
            {
                throw new InvalidOperationException(string.Format("Ошибка при чтении текстового файла {0}", filePath), e);
            }
        }
	}
}
