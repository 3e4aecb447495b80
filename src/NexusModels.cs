/*
 * Plain data holders for Nexus results: a file listing with old-to-new update edges, the signed-in
 * user with a Premium flag, and one file's ids, names and version.
 */
using System;
using System.Collections.Generic;

namespace BelvoTix
{
    internal sealed class NexusListing { internal List<NexusFile> Files = new List<NexusFile>(); internal List<NexusEdge> Updates = new List<NexusEdge>(); }
    internal sealed class NexusEdge { internal int Old, New; }
    internal sealed class NexusUser { internal long Id; internal string Name; internal bool Premium; }
    internal sealed class NexusFile { internal int Id, Category; internal string Name, Version, FileName; }
}
