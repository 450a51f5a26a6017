/*
 * Holds a machine's region and UI language as plain strings.
 */
namespace NordaDex.Model
{
    public class MachineInfo
    {
        public string Region { get; set; }

        public string Language { get; set; }
    }
}
