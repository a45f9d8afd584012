/*
 * A FileDescription subtype that adds no members of its own.
 */
namespace MinoVel.Infrastructure.Common
{
	public class ImageDescription : FileDescription
	{
		public ImageDescription()
		{
		}
	}
}
