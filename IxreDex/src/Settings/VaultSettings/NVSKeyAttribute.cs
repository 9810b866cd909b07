/*
 * Tags a settings property with the named value storage key it is read from and the constructor
 * argument position its value fills in GetFromNVS.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace IxreDex.Settings.VaultSettings
{
    /// <summary>
    /// Represents a key used in the Named Value Storage class
    /// </summary>
    [AttributeUsage(AttributeTargets.All, Inherited = false, AllowMultiple = false)]
    [ExcludeFromCodeCoverage]
    public sealed class NVSKeyAttribute : Attribute
    {
        private readonly string name;
        private readonly int order;

        /// <summary>
        /// order is a zero-based index into the constructor's argument list, not a sort key; no two
        /// keyed properties of one type may share an order.
        /// </summary>
        public NVSKeyAttribute(string name, int order)
        {
            this.name = name;
            this.order = order;
        }

        public string Name
        {
            get { return name; }
        }

        public int Order
        {
            get { return order; }
        }

        public override string ToString() { return name; }
    }
}
