/*
 * Generates a new random GUID in its default hyphenated form, which ToString writes in lowercase,
 * optionally converts it to uppercase, and returns it through Output.
 */
using System;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;

namespace EPiServer.Build.Tasks
{
    public class GetGuid : Task
    {
        public GetGuid()
        {
        }

        public bool Uppercase { get; set; }

        [Output]
        public string Output { get; protected set; }

        public override bool Execute()
        {
            this.Output = Guid.NewGuid().ToString();

            if (this.Uppercase)
            {
                this.Output = this.Output.ToUpperInvariant();
            }

            return true;
        }
    }
}
