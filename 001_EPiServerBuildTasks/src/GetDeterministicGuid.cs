/*
 * Passes Prefix concatenated with Input to GuidExtension.CreateDeterministicGuid and writes the
 * resulting Guid to Output in its default hyphenated form, which is lowercase unless Uppercase is
 * set.
 */
using System;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using EPiServer.Build.Tools;

namespace EPiServer.Build.Tasks
{
    public class GetDeterministicGuid : Task
    {

        private string _prefix;
        private bool _uppercase;
        private string _input;
        private string _output;

        public GetDeterministicGuid()
        {
            // Default prefix. Changing Prefix changes the string passed to the helper and so the
            // Guid; an empty Prefix passes Input alone.
            this._prefix = "EPiServer.Build.Tasks.GetDeterministicGuid";
        }

        public string Prefix
        {
            get
            {
                return this._prefix;
            }
            set
            {
                this._prefix = value;
            }
        }

        public bool Uppercase
        {
            get
            {
                return this._uppercase;
            }
            set
            {
                this._uppercase = value;
            }
        }

        [Required]
        public string Input
        {
            get
            {
                return this._input;
            }
            set
            {
                this._input = value;
            }
        }

        [Output]
        public string Output
        {
            get
            {
                return this._output;
            }
            // Only this task or a subclass can set Output, so build scripts cannot supply it as
            // input.
            protected set
            {
                this._output = value;
            }
        }

        public override bool Execute()
        {
            Guid result = GuidExtension.CreateDeterministicGuid(this.Prefix + this.Input);
            this.Output = result.ToString();
            if (this.Uppercase)
            {
                // Only the hex letters change case; digits and hyphens stay the same.
                this.Output = this.Output.ToUpper();
            }

            return true;
        }
    }
}
