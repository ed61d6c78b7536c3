/*
 * A reply carrying a result code besides the base type and id. The short constructor appends the
 * response suffix and sets Success, so a reply built for "ping" has type "ping.re". The parsing
 * constructor keeps the given type and result and leaves the body unchanged. Result is stored in
 * "message.result" as a ushort, and ToString re-adds it from the field when it is absent.
 */
using System;
using System.Linq;

namespace Jalbevio.Iris.ClientWrapper
{
    using System;
    using Jalbevio.Iris.Client.Core;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class IrisResponseMessage : IrisMessage
    {
        private IrisResultCode result;

        public IrisResponseMessage(string messageType, string messageId)
            : base(messageType + IrisMessageBase.responseSuffix, messageId)
        {
            Result = IrisResultCode.Success;
        }

        public IrisResponseMessage(string messageType, string messageId, JObject message, IrisResultCode result)
            : base(messageType, messageId, message)
        {
            this.result = result;
        }

        public IrisResultCode Result
        {
            get
            {
                return result;
            }
            set
            {
                this.result = value;
                message["message.result"] = (ushort)value;
            }
        }

        /// <summary>
        /// Unsupported for Response.
        /// </summary>
        public override IrisResponseMessage generateResponse()
        {
            // A reply to a reply is refused outright rather than producing a doubled ".re.re"
            // type.
            throw new NotSupportedException("Response cannot be generated from an IrisResponseMessage");
        }

        public override string ToString()
        {
            if (!has("message.result"))
            {
                Result = result;
            }
            return base.ToString();
        }

    }
}
