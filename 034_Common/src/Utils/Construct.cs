using System;
using System.Net;

namespace Common.Utils
{
    public static class Construct
    {
         public static IPEndPoint Convert(string addr)
         {
             var ar = addr.Split(':');
             var ip = IPAddress.Parse(ar[0]);
             if (ip == null) throw new ArgumentException("невалидный ай-пи адрес");
             return new IPEndPoint(ip, Int32.Parse(ar[1]));

         }
    }
}
