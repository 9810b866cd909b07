/*
 * Identifies a vault by id and name, with a flag that marks the default vault.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace IxreDex.Models
{
    [ExcludeFromCodeCoverage]
    public class VaultModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsDefault { get; set; }

        public VaultModel(string id, string name, bool isDefault = false)
        {
            // Rejects a null, empty or whitespace id with ArgumentNullException. The name is not
            // checked, and the public setters accept any id later.
            if(string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentNullException(nameof(id));
            }

            this.Id = id;
            this.Name = name;
            this.IsDefault = isDefault;
        }
    }
}
