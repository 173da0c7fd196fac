/*
 * Base class giving Stateupdate and Welcome their shared Messagetype string.
 */
using Newtonsoft.Json;

namespace GhostlyAi
{
    public class JsonMessage
    {
        public string Messagetype { get; set; }
    }

}
