using System;

namespace UdpTransport.PacketTransport
{
    /// <summary> Какие параметры передавать в конструктор любого канала или сервера для создания или настройки </summary>  
    public class Params
    {
        /// <summary> Строка для передачи целочисленного ID. Допустимый формат: "ID=1234" </summary>  
        public const string ID = "ID";
        /// <summary> Строка для передачи IP-адреса. Допустимый формат: "IP=192.168.1.3"</summary>  
        public const string IP = "IP";
        /// <summary> Строка для передачи создания уникального канала на сервере. 
        /// Допустимый формат: "ServerSettings=Type=Packet;Transport=Udp;RemoteIP=127.0.0.1;RemotePort=7887"</summary>  
        public const string ServerSettings = "ServerSettings";
        /// <summary> Строка для передачи настроек к хосту сервера c клиенской стороны . Допустимый формат: "ClientSettings=Type=Packet;Transport=Udp;IP=192.168.0.181;Port=7887"</summary>  
        public const string ClientSettings = "ClientSettings";
        /// <summary> Параметр, для автоматической отписки. </summary>  
        public const string CommandTimeoutExpired = "CommandTimeoutExpired";
        /// <summary> Параметр, для отключения автоматической отписки. </summary>
        public const string AutoUnsubscription = "AutoUnsubscription";
        /// <summary> Параметры создания клиентского канала передачи данных, если ничего не указать. </summary>
        public const string DefaultClientSettings = "Type = Packet; Transport = Udp; Port = 7887;";
        /// <summary> Параметры создания серверного канала передачи данных, если ничего не указать. </summary>
        public const string DefaultServerSettings = "Type = Packet; Transport = Udp; RemoteIP = 127.0.0.1; RemotePort = 7887; MTU = 1400;";

        /// <summary>
        /// This uses the same semicolon-separated Key = Value pairs as the defaults above, with
        /// spaces around = and a trailing semicolon. GprsNumber and OpCode are present with empty
        /// values. Its MTU key carries the Udp. prefix, unlike MTU in DefaultServerSettings, whose
        /// 1400 lies within MinMTU and MaxMTU (512 to 1440).
        /// </summary>
        public const string DefaultGprsSettings = "CommPort = 1;GprsContext = vpn0.example;GprsNumber =;Login = 123;OpCode =;Password = 123;Socket = AsyncComm2;Udp.MTU = 440;UseDtrLine = True;";
    }
}
