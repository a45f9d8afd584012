/*
 * Decodes a base64 library and loads it with the given key through a FunctionHelper, which is
 * created either inside another AppDomain or in the current one, then returns the types that
 * helper's GetFunction reports.
 */
using System;
using System.Collections.Generic;

namespace MinoVel.CalcController
{
    /// <summary>
    /// Вспомогательный класс для загрузки функциональных блоков
    /// </summary>
    public static class LoadHelper
    {
        public static IEnumerable<Type> LoadFunctions(string base64, AppDomain targetDomain, string key)
        {
            // Null or empty input returns null rather than an empty sequence, so callers must
            // check for null.
            if (string.IsNullOrEmpty(base64))
            {
                return null;
            }

            // Malformed base64 throws FormatException here, before any domain is touched.
            var dll = Convert.FromBase64String(base64);

            // в домене
            if (targetDomain != null && targetDomain != AppDomain.CurrentDomain)
            {
                // The helper is instantiated inside targetDomain, so LoadLibrary and GetFunction
                // run there.
                var remote = targetDomain.CreateInstanceAndUnwrap(typeof(FunctionHelper).Assembly.GetName().Name, typeof(FunctionHelper).FullName) as FunctionHelper;

                remote.LoadLibrary(dll, key);

                return remote.GetFunction();
            }
            // в текущем домене
            var loader = new FunctionHelper();
            // A null targetDomain or the current domain loads the library locally.
            loader.LoadLibrary(dll, key);
            return loader.GetFunction();
        }
    }
}
