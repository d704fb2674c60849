/*
 * Base type whose MessageType tags every message that derives from it.
 */
namespace SyncAD.Model
{
    public class Message
    {
        public enum Mode
        {
            /// <summary>
            /// The first member, so an unset MessageType reads as GET_PARAMETERS.
            /// </summary>
            GET_PARAMETERS,
            GET_PARAMETERS_RESULT,
            GET_PARAMETERS_LOGPULLER,
            SET_EXECUTION_TIME
        }

        public Mode MessageType { get; set; }
    }
}
