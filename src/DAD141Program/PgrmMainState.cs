using System.Text;

namespace DAD141Program
{
    /// <summary>
    /// State of the program
    /// </summary>
    public class PgrmMainState
    {
        /// <summary>
        /// Main state of the program
        /// </summary>
        public enum MainState
        {
            Idle = 0,
            StartUp,
            Erase,
            Program,
            PostOp,
            ShutDown
        }

        /// <summary>
        /// MainState of the program - Setting the value will
        /// clear the sub state
        /// </summary>
        protected MainState main;
        /// <summary>
        /// Assigning Main always clears Sub, even when the new value equals the current one, so
        /// re-setting the same main state restarts its sub-state sequence at zero.
        /// </summary>
        public MainState Main 
        { 
            get 
            { 
                return main; 
            }
            set
            {
                main = value;
                // Retries is deliberately left untouched here; only Reset clears it.
                Sub = 0;
            }
        }

        /// <summary>
        /// Sub state of the program - initially set to zero.
        /// Does NOT increment automatically
        /// </summary>
        public int Sub;


        /// <summary>
        /// Sub states that needs to be retried
        /// </summary>
        public int Retries; 

        /// <summary>
        /// Constructor
        /// </summary>
        public PgrmMainState()
        {
            // Same starting point as Reset, so a new object and a reset object print the same
            // ToString value.
            main = MainState.Idle;
            Sub = 0;
            Retries = 0;
        }

        /// <summary>
        /// Constructor with given initial value
        /// </summary>
        /// <param name="ms">The start state of the program</param>
        public PgrmMainState(MainState ms)
        {
            main = ms;
            Sub = 0;
            Retries = 0;
        }

        /// <summary>
        /// Generate a string to represent the MainState
        /// as the string: MainState,SubState as defined by the
        /// enum names.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            // Idle with Sub zero prints "IDLE" rather than the enum name "Idle"; any other main
            // state prints its enum name, for example "Erase" or "Program,3".
            if(main == MainState.Idle && Sub == 0)
            {
                sb.Append("IDLE");
            }
            else
            {
                sb.Append(main.ToString());

                // A Sub of zero or below is not printed, so "Erase" and "Erase,0" cannot be told
                // apart in the output.
                if (Sub > 0)
                {
                    sb.Append(',');
                    sb.Append(Sub.ToString());
                }
            }

            return sb.ToString(); 
        }

        /// <summary>
        /// Reset the state to Idle - clears main, sub and retry
        /// </summary>
        public void Reset()
        {
            main = MainState.Idle;
            Sub = 0;
            Retries = 0;
        }

        /// <summary>
        /// Reset to idle but leave the retry counter alone.
        /// </summary>
        public void ResetKeepRetries()
        {
            // Use this when a retry count must carry across a return to Idle; Reset would clear
            // it.
            main = MainState.Idle;
            Sub = 0;
        }
    }
}
