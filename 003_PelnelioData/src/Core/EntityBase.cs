/*
 * Gives entities an integer Id, with 0 meaning unsaved, and copies another entity's public
 * read-write properties onto this one by reflection, caching each runtime type's property list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Pelnelio.Data.Core
{
    public class EntityBase
    {
        static Dictionary<Type, PropertyInfo[]> _propertiesCache = new Dictionary<Type, PropertyInfo[]>();

        public virtual int Id { get; set; }

        public virtual bool IsNew() => Id == 0;

        public virtual void CopyFrom(EntityBase entity)
        {
            var type = this.GetType();

            if (!_propertiesCache.ContainsKey(type))
            {
                var props = type.GetProperties().Where(x => x.CanRead && x.CanWrite).ToArray();
                _propertiesCache.Add(type, props);
            }

            // Properties come from this object's type and are read from the source with those same
            // PropertyInfo objects.
            foreach (var prop in _propertiesCache[type])
                prop.SetValue(this, prop.GetValue(entity));
        }
    }
}
