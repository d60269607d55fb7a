/*
 * Attribute that attaches a name, an id and an optional description to any code element, which
 * GetCustomAttributes reads back through the read-only properties. Only the constructors set the
 * values, so they cannot change afterwards, and the two-argument form leaves Description null.
 */
using System;
using System.Linq;

namespace BackItUp.Infrastructure.Models
{
    [AttributeUsage(AttributeTargets.All, Inherited = false, AllowMultiple = false)]
    public class WindowsStoreInfoAttribute : Attribute
    {
        private string id;
        private string name;
        private string description;

        public string Id
        {
            get
            {
                return id;
            }
        }

        public string Name
        {
            get
            {
                return name;
            }
        }

        public string Description
        {
            get
            {
                return description;
            }
        }

        public WindowsStoreInfoAttribute(string name, string id)
        {
            this.id = id;
            this.name = name;
        }

        public WindowsStoreInfoAttribute(string name, string id, string description)
            : this(name, id)
        {
            this.description = description;
        }
    }
}
