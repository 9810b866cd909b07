/*
 * Describes one property of a class by its id and data type. When built with the four-argument
 * constructor, it also holds the value list id and the update type.
 */
using System.Diagnostics.CodeAnalysis;
using MFilesAPI;

namespace IxreDex.Models
{
    [ExcludeFromCodeCoverage]
    public class ClassPropertyModel
    {
        public int Id { get; protected set; }
        public int ValueListId { get; protected set; }
        public MFUpdateType UpdateType { get; protected set; }
        public MFDataType DataType { get; }

        public ClassPropertyModel(int id, int valueListId, MFUpdateType updateType, MFDataType dataType)
        {
            Id = id;
            ValueListId = valueListId;
            UpdateType = updateType;
            DataType = dataType;
        }

        /// <summary>
        /// Leaves ValueListId at 0 and UpdateType at its zero value.
        /// </summary>
        public ClassPropertyModel(int id, MFDataType dataType)
        {
            Id = id;
            DataType = dataType;
        }
    }
}
