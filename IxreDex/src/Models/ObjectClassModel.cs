/*
 * Pairs an integer Id with a Name, both set by the constructor and publicly writable afterwards.
 */
using System.Diagnostics.CodeAnalysis;

namespace IxreDex.Models
{
    [ExcludeFromCodeCoverage]
    public class ObjectClassModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public ObjectClassModel(int id, string name)
        {
            Id = id;
            Name = name;
        }
    }
}
