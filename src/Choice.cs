/*
 * Holds a mod folder name, an id and an enabled flag.
 */
namespace BelvoTix {
    internal sealed class Choice {
        public string folder, id;
        public bool enabled;
    }
}
