/*
 * Reduced file description for reading: CreateFromFileDescription copies only the name and size
 * out of a FileDescription.
 */
using MinoVel.Infrastructure.Common;

namespace MinoVel.Service.Models.ViewModels.Read
{
    public class FileValueReadDesc
    {
        public string Name;
        public int FileSize;

        public static FileValueReadDesc CreateFromFileDescription(FileDescription fileDesc)
        {
            return new FileValueReadDesc()
            {
                Name = fileDesc.Name,
                FileSize = fileDesc.FileSize,
            };
        }
    }
}
