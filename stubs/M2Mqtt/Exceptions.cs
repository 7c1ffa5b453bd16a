// Stand-in for the M2Mqtt client library (uPLibrary.Networking.M2Mqtt.Exceptions): the error the stand-in client raises.
using System;

namespace uPLibrary.Networking.M2Mqtt.Exceptions
{
    /// <summary>
    /// 連線被拒、中斷或等待回應逾時
    /// </summary>
    public class MqttCommunicationException : Exception
    {
        public MqttCommunicationException(string message)
            : base(message)
        {
        }
    }
}
