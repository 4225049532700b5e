/*
 * Parses arguments of the form "/key:value" into a dictionary with lowercased keys. Parsing
 * records in AreValid whether every argument was well formed and every mandatory key is present;
 * lookups are case-insensitive and return an empty string for a missing key.
 */
using System;
using System.Collections.Generic;

namespace BRARETEC.Module.Core.Utils
{
    public class CommandLineArgumentsBase
    {
        protected Dictionary<string, string> _args;

        public CommandLineArgumentsBase(string[] args, string[] mandatoryKeys)
        {
            _args = new Dictionary<string, string>();
            AreValid = ParseArgs(args, mandatoryKeys);
        }

        public bool AreValid { get; private set; }

        private bool ParseArgs(string[] args, string[] mandatoryKeys)
        {
            bool areValid = true;
            try
            {
                foreach (var arg in args)
                {
                    // Every "/" is removed before splitting. For example, "/S:host" gives key "s"
                    // and value "host", while "/s:host:8080" splits into three parts, marks the
                    // arguments invalid and stops parsing.
                    string[] item = arg.Replace("/", "").Split(':');
                    if (item.Length == 2)
                    {
                        // A repeated key makes Add throw, and the catch below turns that into an
                        // invalid result.
                        _args.Add(item[0].ToLower(), item[1]);
                    }
                    else
                    {
                        areValid = false;
                        break;
                    }
                }

                foreach (string key in mandatoryKeys)
                {
                    // Mandatory keys are compared as given and are not lowercased, so they only
                    // match when written in lowercase.
                    if ((!_args.ContainsKey(key)))
                    {
                        areValid = false;
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, such as a null array, yields false instead of propagating out of
                // the constructor.
                areValid = false;
            }
            return areValid;
        }

        public bool Exists(string name)
        {
            return _args.ContainsKey(name.ToLower());
        }

        public string this[string name]
        {
            get
            {
                if (Exists(name))
                {
                    return _args[name.ToLower()];
                }
                return String.Empty;
            }
            protected set
            {
                // Unlike the getter, the setter does not lowercase the key.
                _args[name] = value;
            }
        }

        public int Count => _args.Count;
    }
}
