using System;
using System.Collections.Generic;

namespace Beldeno.Tools
{   // ConsoleApp1.exe param1 param2 param3 -r1 q1 -r2  -r3 q3

    /// <summary>
    /// 
    /// Парсер командной строки для консольных приложений
    /// 
    /// Правила:
    /// ключи начинаются с -
    /// если ключ имеет значение, то правее него указывается сам параметр, иначе - True
    /// если параметры идут без ключа, то для них создается список Commands
    /// </summary>
    public class CommandLineParser
    {
        /// <summary>
        /// ConsoleApp1.exe param1 param2 param3 -r1 q1 -r2  -r3 q3
        /// </summary>
        public CommandLineParser(string[] args, Predicate<string> isParam = null)
        {
            // By default a switch is any argument that begins with '-'.
            Parse(args, isParam ?? internalIsParam);
        }
        private readonly Dictionary<string, string> _namedparamlist = new Dictionary<string, string>();
        private readonly List<string> _commandlist = new List<string>();
        private bool internalIsParam(string p)
        {
            if (string.IsNullOrEmpty(p))
                return false;

            return p[0] == '-';
        }



        private void Parse(string[] args, Predicate<string> isParam)
        {
            _namedparamlist.Clear();
            _commandlist.Clear();

            for (int i = 0; i < args.Length; i++)
            {
                var p = GetPar(args, i);
                // A switch takes the next argument as its value unless that argument is another
                // switch or is missing. In "-r1 q1 -r2 -r3 q3", r1 becomes q1, r2 becomes "True"
                // and r3 becomes q3.
                if (isParam(p))
                {
                    var next = GetPar(args, i + 1);
                    if (isParam(next) || string.IsNullOrEmpty(next))
                    {
                        // Names are lower-cased and lose one leading '-', so "--X" is stored as
                        // "-x". A repeated switch keeps its last value.
                        _namedparamlist[NormalizeParam(p.ToLowerInvariant())] = "True";
                    }
                    else
                    {
                        _namedparamlist[NormalizeParam(p.ToLowerInvariant())] = next;
                        i++;
                    }
                }
                else
                {
                    // Positional arguments are lower-cased as well, so commands must be compared
                    // in lower case.
                    _commandlist.Add(p.ToLowerInvariant());
                }
            }
        }
        private string GetPar(string[] args, int i)
        {
            if (args == null || i < 0 || i >= args.Length)
                return string.Empty;

            return args[i];
        }

        private string NormalizeParam(string s)
        {
            if (string.IsNullOrEmpty(s))
                return s;

            if (s[0] != '-')
                return s;

            return s.Substring(1);
        }

        /// <summary>
        /// Именованные параметры из командной строки
        /// </summary>
        public string this[string param]
        {
            get
            {
                string ps;
                // Lookup ignores case, but the key must be given without the '-' prefix. A missing
                // switch returns null.
                if (!_namedparamlist.TryGetValue(param.ToLowerInvariant(), out ps))
                {
                    return null;
                }

                return ps;
            }
            set
            {
                _namedparamlist[param.ToLowerInvariant()] = value;
            }
        }

        public void SetIfNo(string pName, string pValue)
        {
            var key = pName.ToLowerInvariant();
            if (!_namedparamlist.ContainsKey(key))
            {
                _namedparamlist[key] = pValue;
            }
        }

        /// <summary>
        /// Весь набор параметров
        /// </summary>
        public IReadOnlyDictionary<string, string> NamedParams
        {
            get
            {
                return _namedparamlist;
            }
        }


        /// <summary>
        /// Безимянные параметры в командной строке
        /// </summary>
        public IReadOnlyList<string> Commands
        {
            get
            {
                return _commandlist;
            }
        }
    }
}
