/*
 * Pairs an alias name with a property name, both strings.
 */
namespace MinoVel.ObjectTree.ManagerDataGenerator
{
    public class PresentationMap
    {
        public string AliasName { get; set; }
        public string PropertyName { get; set; }
    }
}
