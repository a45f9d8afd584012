using System;
using System.Windows.Forms;

namespace UdpTransport.Statistic
{
    /// <summary>
    /// Окно журнала канала: события соединения и отправки выбранного канала, по строке на событие.
    /// </summary>
    public class ChannelLoggerForm : Form
    {
        private readonly ITransportChannel _channel;
        private readonly ListBox _list = new ListBox { Dock = DockStyle.Fill };

        public ChannelLoggerForm(ITransportChannel channel)
        {
            _channel = channel;
            Text = "Канал " + channel.GetEndPoint();
            Controls.Add(_list);
            _channel.Connect += OnConnect;
            _channel.Disconnect += OnDisconnect;
            _channel.Enabled += OnEnabled;
            _channel.SendSuccessfull += OnSendSuccessfull;
            _channel.SendFailure += OnSendFailure;
            _channel.ChannelNotify += OnChannelNotify;
        }

        private void OnConnect(ITransportChannel sender) { Add("Соединение установлено"); }
        private void OnDisconnect(ITransportChannel sender) { Add("Связь потеряна"); }
        private void OnEnabled(ITransportChannel sender) { Add("Найден удалённый сервер"); }
        private void OnSendSuccessfull(ITransportChannel sender) { Add("Данные отправлены"); }
        private void OnSendFailure(ITransportChannel sender) { Add("Не удалось отправить данные"); }
        private void OnChannelNotify(global::PacketTransport.Transport.EConnectionState state) { Add("Состояние: " + state); }

        private void Add(string text)
        {
            if (IsDisposed) return;
            BeginInvoke(new Action(() => _list.Items.Add(DateTime.Now.ToString("HH:mm:ss.fff") + " " + text)));
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _channel.Connect -= OnConnect;
            _channel.Disconnect -= OnDisconnect;
            _channel.Enabled -= OnEnabled;
            _channel.SendSuccessfull -= OnSendSuccessfull;
            _channel.SendFailure -= OnSendFailure;
            _channel.ChannelNotify -= OnChannelNotify;
            base.OnFormClosed(e);
        }
    }
}
