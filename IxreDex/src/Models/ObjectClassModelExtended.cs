/*
 * Extends the base class model with the id of the object type the class belongs to, the ids of its
 * required properties and the descriptions of its properties.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace IxreDex.Models
{
    [ExcludeFromCodeCoverage]
    public class ObjectClassModelExtended : ObjectClassModel
    {
        public int ObjectTypeId { get; protected set; }
        public List<int> RequiredProperties { get; protected set; }
        public List<ClassPropertyModel> ClassProperties { get; protected set; }

        public ObjectClassModelExtended(int id, string name, int objectTypeId, List<int> requiredProperties, List<ClassPropertyModel> classProperties)
            : base(id, name)
        {
            ObjectTypeId = objectTypeId;
            // The lists are stored by reference and not copied, so later changes made by the
            // caller show through.
            RequiredProperties = requiredProperties;
            ClassProperties = classProperties;
        }
    }
}
