/*
 * Property task direction, with fixed numeric values.
 */
namespace MinoVel.ObjectTree.ManagerDataGenerator
{
   public enum EPropTaskType
   {
       Read = 0,
       Write = 1,
       /// <summary>
       /// ReadWrite is its own value 2, not Read|Write combined.
       /// </summary>
       ReadWrite = 2,
   }
}
