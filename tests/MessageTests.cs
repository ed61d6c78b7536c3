/*
 * Exercises IrisMessage from end to end. Values of several kinds are put in, one is removed, and
 * the message is turned into bytes and parsed back; typed getters, their defaults and empty lists
 * are then checked. The parsed request produces a response whose type and result code survive a
 * round trip through text. An IrisEvent is also round-tripped to check that its ClientType is
 * kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jalbevio.Iris.Client.Wrapper;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jalbevio.Iris.Client.Tests
{
    public class MessageTests
    {
        [Fact]
        public void IrisMessage_PutGetRemove_RoundTripsThroughBytes_AndResponsesParseWithTheirResult()
        {
            IrisMessage m = new IrisMessage("Order.Create");
            m.Put("count", 5);
            m.Put("name", "box");
            m.Put("urgent", true);
            m.Put("price", 1.5);
            m.Put("sizes", new List<int> { 2, 3 });
            m.Put("none", new List<int>());
            m.Put("gone", "soon");

            // Remove returns the value it took out; a second Remove of the same key returns null
            // instead of throwing.
            Assert.Equal("soon", (string)m.Remove("gone"));
            Assert.False(m.Has("gone"));
            Assert.Null(m.Remove("gone"));
            // The assert on MessageId below expects the id to survive even with this key removed
            // from the body.
            m.Remove("message.id");

            IrisMessage parsed = IrisMessage.Parse(Encoding.UTF8.GetString(m.ToBytes()));
            // A plain type parses as an IrisMessage, while the ".re" type parsed further down
            // comes back as an IrisResponseMessage.
            Assert.IsNotType<IrisResponseMessage>(parsed);
            Assert.Equal("Order.Create", parsed.MessageType);
            Assert.Equal(m.MessageId, parsed.MessageId);
            Assert.Equal(5, parsed.Get<int>("count"));
            Assert.Equal("box", parsed.GetString("name"));
            Assert.True(parsed.GetBoolean("urgent"));
            Assert.Equal(1.5, parsed.GetDouble("price"));
            Assert.Equal(new[] { 2, 3 }, parsed.GetList<int>("sizes"));
            // Missing keys and an empty stored list both give an empty list rather than null, in
            // both the untyped and typed forms.
            Assert.Empty(parsed.GetList("missing"));
            Assert.Empty(parsed.GetList<int>("missing"));
            Assert.Empty(parsed.GetList<int>("none"));
            Assert.Equal("fallback", parsed.GetString("missing", "fallback"));
            Assert.Equal(7, parsed.Get("missing", 7));

            IrisResponseMessage response = parsed.GenerateResponse();
            response.Result = IrisResultCode.InvalidArgument;
            Assert.Equal("Order.Create.re", response.MessageType);
            // GetResponseType on a type that already ends in ".re" returns it unchanged rather
            // than adding a second suffix.
            Assert.Equal("Order.Create.re", IrisMessageBase.GetResponseType(response.MessageType));

            IrisResponseMessage back = Assert.IsType<IrisResponseMessage>(IrisMessage.Parse(response.ToString()));
            Assert.Equal(IrisResultCode.InvalidArgument, back.Result);
            Assert.Equal(m.MessageId, back.MessageId);
            // A response cannot produce a response of its own.
            Assert.Throws<NotSupportedException>(() => back.GenerateResponse());

            // Passing null for the first argument still gives an event that prints and parses,
            // keeping ClientType.
            IrisEvent ev = new IrisEvent(null, "Score", "9", new JObject()) { ClientType = "GameServer" };
            Assert.Equal("GameServer", IrisEvent.Parse(ev.ToString()).ClientType);
        }
    }
}
