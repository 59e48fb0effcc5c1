// 替身：应用服务器框架的 UFSoft.U8.Framework.WCFClientConfiguration.CompactMessageEncodingBindingElement
// （压缩消息编码绑定元素）。Mono 的 net.tcp 只认它自己的二进制编码器，所以这里原样交出内层元素的编码器工厂，
// 不做压缩；客户端（015）与本替身服务端用同一个类，两端一致。
using System.ServiceModel.Channels;

namespace UFSoft.U8.Framework.WCFClientConfiguration
{
    /// <summary>
    /// 压缩消息编码绑定元素：包装内层编码绑定元素（InnerBindingElement）
    /// </summary>
    public class CompactMessageEncodingBindingElement : MessageEncodingBindingElement
    {
        private MessageEncodingBindingElement _innerBindingElement;

        public CompactMessageEncodingBindingElement()
            : this(new BinaryMessageEncodingBindingElement())
        {
        }

        public CompactMessageEncodingBindingElement(MessageEncodingBindingElement innerBindingElement)
        {
            _innerBindingElement = innerBindingElement;
        }

        /// <summary>
        /// 内层编码绑定元素
        /// </summary>
        public MessageEncodingBindingElement InnerBindingElement
        {
            get { return _innerBindingElement; }
            set { _innerBindingElement = value; }
        }

        public override MessageVersion MessageVersion
        {
            get { return _innerBindingElement.MessageVersion; }
            set { _innerBindingElement.MessageVersion = value; }
        }

        public override MessageEncoderFactory CreateMessageEncoderFactory()
        {
            return _innerBindingElement.CreateMessageEncoderFactory();
        }

        public override BindingElement Clone()
        {
            return new CompactMessageEncodingBindingElement((MessageEncodingBindingElement)_innerBindingElement.Clone());
        }

        public override T GetProperty<T>(BindingContext context)
        {
            return _innerBindingElement.GetProperty<T>(context);
        }

        public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
        {
            context.BindingParameters.Add(this);
            return context.BuildInnerChannelFactory<TChannel>();
        }

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            context.BindingParameters.Add(this);
            return context.BuildInnerChannelListener<TChannel>();
        }

        public override bool CanBuildChannelListener<TChannel>(BindingContext context)
        {
            return context.CanBuildInnerChannelListener<TChannel>();
        }
    }
}
