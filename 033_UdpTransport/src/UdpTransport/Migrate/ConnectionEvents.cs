using UdpTransport;

namespace UdpTransport.Migrate
{
    //Создание соединения
    public delegate void ConnectionNotify(ITransportChannel sender);

    //Информационное событие транспортного соединения
    public delegate void ConnectionStrNotify(ITransportChannel sender, string info);
}
