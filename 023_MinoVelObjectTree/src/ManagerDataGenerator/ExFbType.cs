/*
 * None is value zero, so default(ExFbType) is None.
 */
namespace MinoVel.ObjectTree.ManagerDataGenerator
{
   public enum ExFbType
   {
       None,
       IntInvert
   }
}
