// Stand-in for Jotunn (Valheim modding library): ConsoleCommand. Only what the mod, the host and the tests use.
using System.Collections.Generic;

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }

        public abstract void Run(string[] args);

        public virtual void Run(string[] args, Terminal context)
        {
            Run(args);
        }

        public virtual List<string> CommandOptionList()
        {
            return new List<string>();
        }
    }
}
