/*
 * Holds a mod check's error messages and build warnings, both lists starting empty.
 */
using System.Collections.Generic;

namespace BelvoTix
{
    internal sealed class ModValidationResult
    {
        public readonly List<string> Errors = new List<string>();
        public readonly List<ModBuildWarning> BuildWarnings = new List<ModBuildWarning>();
    }
}
