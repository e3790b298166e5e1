/*
 * Parses command-line arguments into registered parameter objects and formats a help screen from
 * them. Callers register CmdLineParameter instances (strings, bounded integers, switches) with
 * CmdLine, then call Parse. Parse walks the arguments once, gives each "-name" its value, and
 * hands bare arguments to Fixed parameters in turn. Afterwards it throws CmdLineException for a
 * Fixed or Required parameter that was not supplied. Values are read back through the indexer or
 * through the parameter objects the caller kept, and ConsoleCmdLine wraps Parse so those
 * exceptions are printed to the console with the help text and turned into a bool.
 */
using System;
using System.Collections.Generic;

namespace CmdLine
{
    /// <summary>
    /// Carries every parse and registration error; the two-argument form puts the parameter text it
    /// is given into the message, and callers pass that text with or without a leading '-'.
    /// </summary>
    public class CmdLineException : System.Exception
    {
        public CmdLineException(string parameter, string message)
            : base(string.Format("Syntax error of parameter {0}: {1}", parameter, message))
        {
        }

        public CmdLineException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Holds one parameter's definition and its parsed state; the raw text in Value and the Exists
    /// flag are set only through SetValue and nothing here resets them, so a second Parse on the
    /// same instances sees them as already given.
    /// </summary>
    public class CmdLineParameter
    {
        string _name;
        bool _exists;
        /// <summary>
        /// Set only by CmdLineSwitch's constructor; Parse then reads no value argument after the
        /// switch name.
        /// </summary>
        protected bool _isSwitch;
        string _value = "";
        eUsage _usage = eUsage.Optional;
        string _helpMessage = "";

        public CmdLineParameter(string name, eUsage usage, string helpMessage)
        {
            _name = name;
            _usage = usage;
            _helpMessage = helpMessage;
        }

        public virtual void SetValue(string value)
        {
            _value = value;
            _exists = true;
        }

        public string Value
        {
            get { return _value; }
        }

        public string Help
        {
            get { return _helpMessage; }
        }

        public bool Exists
        {
            get { return _exists; }
        }

        public eUsage Usage
        {
            get { return _usage; }
        }

        public string Name
        {
            get { return _name; }
        }

        public bool IsSwitch
        {
            get { return _isSwitch; }
        }
    }

    /// <summary>
    /// Integer parameter with an inclusive range; without explicit bounds it accepts the whole int
    /// range.
    /// </summary>
    public class CmdLineInt : CmdLineParameter
    {
        int _value;

        int _min = int.MinValue;

        int _max = int.MaxValue;

        public CmdLineInt(string name, eUsage usage, string helpMessage)
            : base(name, usage, helpMessage)
        {
        }

        public CmdLineInt(string name, eUsage usage, string helpMessage, int min, int max)
            : base(name, usage, helpMessage)
        {
            _min = min;
            _max = max;
        }

        public override void SetValue(string value)
        {
            // The base call runs first, so Exists is true and the raw text is stored even when the
            // conversion or range check below throws.
            base.SetValue(value);
            int i = 0;
            try
            {
                // Convert.ToInt32 throws on text that is not a decimal integer or that overflows
                // int, and both cases become a CmdLineException.
                i = Convert.ToInt32(value);
            }
            catch (System.Exception)
            {
                throw new CmdLineException(this.Name, "Value is not an integer.");
            }

            // Bounds are inclusive: with min 1 and max 10, "10" is kept and "11" throws with
            // "Value out of range (1..10)".
            if (i < _min || i > _max)
            {
                throw new CmdLineException("-" + this.Name, string.Format("Value out of range ({0}..{1})", _min, _max));
            }

            _value = i;
        }

        /// <summary>
        /// Hides the base string Value: through a CmdLineInt reference this returns the converted
        /// number, and through a CmdLineParameter reference the original text.
        /// </summary>
        public int Value
        {
            get { return _value; }
        }
        /// <summary>
        /// Implicit cast operator
        /// </summary>
        public static implicit operator int(CmdLineInt s)
        {
            return s.Value;
        }
    }

    public class CmdLineString : CmdLineParameter
    {
        public CmdLineString(string name, eUsage usage, string helpMessage)
            : base(name, usage, helpMessage)
        {
        }

        /// <summary>
        /// Implicit cast operator
        /// </summary>
        public static implicit operator string(CmdLineString s)
        {
            return s.Value;
        }
    }

    public class CmdLineSwitch : CmdLineParameter
    {
        public CmdLineSwitch(string name, eUsage usage, string helpMessage)
            : base(name, usage, helpMessage)
        {
            _isSwitch = true;
        }
    }

    /// <summary>
    /// Owns the registered parameters keyed by their Name; a name can be registered only once, and
    /// key lookups are case-sensitive.
    /// </summary>
    public class CmdLine
    {
        /// <summary>
        /// Counts the bare arguments already assigned during the current Parse, and
        /// StoreFixedArgument uses it to pick the next Fixed parameter.
        /// </summary>
        private int FixedArgsCount = 0;
        private Dictionary<string, CmdLineParameter> parameters = new Dictionary<string, CmdLineParameter>();

        public CmdLine()
        {
        }

        /// <summary>
        /// Throws CmdLineException rather than KeyNotFoundException for an unregistered name.
        /// </summary>
        public CmdLineParameter this[string name]
        {
            get
            {
                if (parameters.ContainsKey(name) == false)
                    throw new CmdLineException(name, "Not a registered parameter.");

                return parameters[name];
            }
        }

        public void RegisterParameter(CmdLineParameter parameter)
        {
            if (parameters.ContainsKey(parameter.Name))
                throw new CmdLineException(parameter.Name, "Parameter is already registered.");

            parameters.Add(parameter.Name, parameter);
        }

        /// <summary>
        /// Registers in array order and stops at the first duplicate name, leaving the earlier ones
        /// registered.
        /// </summary>
        public void RegisterParameter(CmdLineParameter[] parameters)
        {
            foreach (CmdLineParameter param in parameters)
            {
                this.RegisterParameter(param);
            }
        }

        /// <summary>
        /// Throws at the first problem, leaving any parameters set so far in their new state.
        /// </summary>
        public void Parse(string[] args)
        {
            int index = 0;
            FixedArgsCount = 0;
            while (index < args.Length)
            {
                // Named parameter
                if (args[index].Length >= 2 && args[index][0] == '-')
                {
                    // The name is lower-cased before lookup, so it matches only parameters
                    // registered under a lowercase name; a lone "-" fails the length test and is
                    // treated as a fixed argument.
                    string name = args[index].Substring(1, args[index].Length - 1).ToLower();
                    string value = "";

                    index++;

                    // An unregistered name is skipped without error; a value that follows it is
                    // then taken as a fixed argument on the next pass.
                    if (parameters.ContainsKey(name))
                    {
                        if (parameters[name].IsSwitch == false)
                        {
                            // The next argument counts as the value only if it is non-empty and
                            // does not start with '-', so "-5" cannot be given as a value and
                            // raises "Parameter value missing."
                            if ((index < args.Length) && (args[index].Length > 0 && args[index][0] != '-'))
                            {
                                value = args[index];
                                index++;
                            }
                            else
                            {
                                throw new CmdLineException("-" + name, "Parameter value missing.");
                            }
                        }
                        // Checked after the value has been consumed, so a repeated name fails here
                        // even when its value was valid.
                        if (parameters[name].Exists)
                        {
                            throw new CmdLineException("-" + name, "Parameter is specified more than once.");
                        }

                        // Switches reach here with an empty value, and SetValue still marks them
                        // as existing.
                        parameters[name].SetValue(value);
                    }
                }
                // Fixed, unnamed parameter
                else
                {
                    StoreFixedArgument(args[index]);
                    index++;
                }
            }

            // Runs in dictionary order and throws for the first missing parameter found; Fixed
            // ones are reported without the '-' prefix because they are given by position.
            foreach (string name in parameters.Keys)
            {
                if (parameters[name].Usage == eUsage.Fixed && parameters[name].Exists == false)
                {
                    throw new CmdLineException(name, "Fixed argument is missing.");
                }
                if (parameters[name].Usage == eUsage.Required && parameters[name].Exists == false)
                {
                    throw new CmdLineException("-" + name, "Required parameter is missing.");
                }
            }
        }

        /// <summary>
        /// Gives the value to the Fixed parameter whose position among Fixed parameters, in
        /// dictionary enumeration order, equals FixedArgsCount. Example: with Fixed parameters in
        /// and out, "a b" sets in to a (count becomes 1), then skips in and sets out to b. Returns
        /// false once every Fixed parameter is used, and Parse ignores the result, so extra bare
        /// arguments are dropped.
        /// </summary>
        bool StoreFixedArgument(string value)
        {
            bool stored = false;
            int fixedArgsSpecified = 0;

            foreach (CmdLineParameter parameter in parameters.Values)
            {
                if (parameter.Usage == eUsage.Fixed)
                {
                    if(fixedArgsSpecified == FixedArgsCount)
                    {
                        parameter.SetValue(value);
                        FixedArgsCount++;
                        stored = true;
                        break;
                    }
                    fixedArgsSpecified++;
                }
            }

            return stored;
        }
        /// <summary>
        /// Formats the parameter help screen from 'help' strings.
        /// </summary>
        /// <returns>Returns formated parameter help.</returns>
        public string HelpScreen()
        {
            int maxlen = 0;
            int textOffset;
            string helpText;

            foreach (string name in parameters.Keys)
            {
                maxlen = Math.Max(maxlen, name.Length);
            }
            // The help text starts four columns past the longest registered name. Example: names
            // in and verbose give 7 + 4 = 11, so "-in" gets eight spaces before "Optional, "; a
            // Fixed name's angle brackets use two of the four extra columns.
            textOffset = maxlen+4;
            helpText = "Parameters:\n";

            // Three passes list Fixed, then Required, then Optional parameters, each in dictionary
            // order; every line ends with "\n" on every platform.
            foreach (string name in parameters.Keys)
            {
                if (parameters[name].Usage == eUsage.Fixed)
                {
                    string temp = "<"+parameters[name].Name + ">";
                    while(temp.Length<textOffset)
                    {
                        temp += " ";                    
                    }
                    temp += "Fixed,    ";
                    temp += parameters[name].Help;
                    temp += "\n";
                    helpText += temp;
                }
            }
            foreach (string name in parameters.Keys)
            {
                if (parameters[name].Usage == eUsage.Required)
                {
                    string temp = "-" + parameters[name].Name;
                    while (temp.Length < textOffset)
                    {
                        temp += " ";
                    }
                    temp += "Required, ";
                    temp += parameters[name].Help;
                    temp += "\n";
                    helpText += temp;
                }
            }
            foreach (string name in parameters.Keys)
            {
                if (parameters[name].Usage == eUsage.Optional)
                {
                    string temp = "-" + parameters[name].Name;
                    while (temp.Length < textOffset)
                    {
                        temp += " ";
                    }
                    temp += "Optional, ";
                    temp += parameters[name].Help;
                    temp += "\n";
                    helpText += temp;
                }
            }
            return helpText;
        }
    }

    public class ConsoleCmdLine : CmdLine
    {

        public ConsoleCmdLine()
        {
            
        }

        /// <summary>
        /// Hides rather than overrides the base Parse, so it runs only through a ConsoleCmdLine
        /// reference; on failure it prints the error and the help screen and returns false.
        /// </summary>
        public bool Parse(string[] args)
        {
            string errorMsg="";
            bool valid = true;
            try
            {
                base.Parse(args);
            }
            catch (CmdLineException e)
            {
                valid = false;
                errorMsg = e.Message;
            }
            // The help check runs only with exactly two arguments, and then the indexer throws,
            // uncaught here, unless a parameter named help is registered. When help was given, the
            // help screen is printed and true is returned even if base.Parse reported an error.
            if(args.Length == 2 && this["help"].Exists == true)
            {
                Console.Write(this.HelpScreen());
                valid = true;
            }
            if (!valid)
            {
                Console.WriteLine(errorMsg);
                Console.WriteLine("");
                Console.Write(this.HelpScreen());
                valid = false;
            }
            return valid;
        }
    }
}
