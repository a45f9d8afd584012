/*
 * Holds a file's name and raw byte content, gives its size from the content length, and offers one
 * shared empty instance.
 */
namespace MinoVel.Infrastructure.Common
{
	public class FileDescription
	{
		static FileDescription()
		{
			_empty = new FileDescription();
		}
		public string Name { get; set; }

		public byte[] Content { get; set; }

		/// <summary>
		/// Zero when Content is null, otherwise the byte count.
		/// </summary>
		public int FileSize
		{
			get { return Content == null ? 0 : Content.Length; }
		}

		public FileDescription()
		{
		}

		/// <summary>
		/// Copies the image's name and the reference to its byte array, so both objects share the
		/// same bytes.
		/// </summary>
		public FileDescription(ImageDescription image)
		{
			Content = image.Content;
			Name = image.Name;
		}

		private static readonly FileDescription _empty;
		public static FileDescription Empty { get { return _empty; } }

		public override string ToString()
		{
			return string.Format("FileName: {0}, Size: {1}", Name, FileSize);
		}
	}
}
