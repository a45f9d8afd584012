using System.Collections.Generic;

namespace UdpTransport
{
    /// <summary>
    /// Разбор строки настроек вида "Key = Value; Key2 = \"Value2\";". Каждая непустая строка
    /// текста даёт свой словарь; значение в кавычках может содержать ';'.
    /// </summary>
    public static class Str2Dict
    {
        public static IList<Dictionary<string, string>> str2Dict(string str)
        {
            var result = new List<Dictionary<string, string>>();
            foreach (var line in (str ?? "").Split('\n'))
            {
                var dict = new Dictionary<string, string>();
                var i = 0;
                while (i < line.Length)
                {
                    var eq = line.IndexOf('=', i);
                    if (eq < 0) break;
                    var key = line.Substring(i, eq - i).Trim(' ', '\t', '\r', ';');
                    string value;
                    i = eq + 1;
                    while (i < line.Length && line[i] == ' ') i++;
                    var end = -1;
                    if (i < line.Length && line[i] == '"')
                    {
                        var close = line.IndexOf('"', i + 1);
                        if (close < 0) close = line.Length;
                        value = line.Substring(i + 1, close - i - 1);
                        end = line.IndexOf(';', close);
                    }
                    else
                    {
                        end = line.IndexOf(';', i);
                        value = line.Substring(i, (end < 0 ? line.Length : end) - i).Trim(' ', '\t', '\r');
                    }
                    i = end < 0 ? line.Length : end + 1;
                    if (key.Length > 0)
                        dict[key] = value;
                }
                if (dict.Count > 0)
                    result.Add(dict);
            }
            return result;
        }
    }
}
