// Stand-in for the M2Mqtt client library (uPLibrary.Networking.M2Mqtt.Messages): only what src/welneTia/IotUtility/IotComponent.cs uses.
using System;

namespace uPLibrary.Networking.M2Mqtt.Messages
{
    /// <summary>
    /// MQTT 訊息常數
    /// </summary>
    public abstract class MqttMsgBase
    {
        /// <summary>QoS 1：至少送達一次</summary>
        public const byte QOS_LEVEL_AT_LEAST_ONCE = 0x01;
    }

    /// <summary>
    /// 收到訊息的事件參數
    /// </summary>
    public class MqttMsgPublishEventArgs : EventArgs
    {
        public MqttMsgPublishEventArgs(string topic, byte[] message)
        {
            Topic = topic;
            Message = message;
        }

        /// <summary>主題</summary>
        public string Topic { get; private set; }

        /// <summary>訊息數據</summary>
        public byte[] Message { get; private set; }
    }
}
