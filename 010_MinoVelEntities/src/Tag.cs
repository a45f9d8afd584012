/*
 * A tag entity with a name and a system flag stored as attributes. The named constructor and the
 * implicit conversion from string both assign a new random Id and the name, but they set IsSystem
 * differently. Tag("x") creates a system tag, while a string assigned where a Tag is expected
 * yields a user tag.
 */
using MinoVel.Infrastructure.ObjectModel;

namespace MinoVel.Entities
{
    /// <summary>
    /// Тэг.
    /// </summary>
    public class Tag : AttributeContainer
    {
        /// <summary>
        /// Ctor
        /// </summary>
        public Tag() { }
        /// <summary>
        /// Ctor
        /// </summary>
        public Tag(string name)
        {
            Name = name;
            Id = System.Guid.NewGuid();
            IsSystem = true;
        }
        /// <summary>
        /// Имя тэга.
        /// </summary>
        public string Name
        {
            get
            {
                return base.GetAttrValue<string>("Name", null);
            }
            set
            {
                base.SetAttrValue("Name", value);
            }
        }

        /// <summary>
        /// true - для тэгов, созданных системой, false - для тегов, созданных пользователями.
        /// </summary>
        public bool IsSystem
        {
            get
            {
                return base.GetAttrValueOrDefault<bool>("IsSystem");
            }
            set
            {
                base.SetAttrValue("IsSystem", value);
            }
        }

        public static implicit operator Tag(string tagname)
        {
            Tag tag = new Tag();

            // Each conversion creates a new Id, so converting the same string twice gives two tags
            // with different ids.
            tag.Id = System.Guid.NewGuid();

            tag.IsSystem = false;
            tag.Name = tagname;

            return tag;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
