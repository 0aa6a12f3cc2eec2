/*
 * Plain data holder for a front terminal's version, identifiers and names, and for its terminal
 * group.
 */
namespace App.Models
{
    public class FrontInfo
    {
        public string Version { get; set; }

        public string TerminalId { get; set; }

        public string TerminalName { get; set; }

        public string TerminalsGroupId { get; set; }

        public string TerminalsGroupName { get; set; }
    }
}
