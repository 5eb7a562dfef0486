/*
 * Checks serialization of the two NBusiness exceptions. GetObjectData rejects a null info and
 * names the parameter. A binary round trip keeps the message, the source element with its file,
 * line and column, and the original wrapped exception. RoundTrip is also used by EntityTests to
 * copy an entity.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using NBusiness.CodeDom;
using NBusiness.CodeDom.Compiler;
using NBusiness.Data;
using Xunit;

namespace NBusiness.Tests
{
    public class ExceptionTests
    {
        internal static T RoundTrip<T>(T value)
        {
            BinaryFormatter formatter = new BinaryFormatter();
            MemoryStream stream = new MemoryStream();
            formatter.Serialize(stream, value);
            // The stream is rewound so Deserialize reads from the start of what was just written.
            stream.Position = 0;
            return (T)formatter.Deserialize(stream);
        }

        [Fact]
        public void GetObjectDataWithoutInfoThrowsNamedArgumentNull()
        {
            StreamingContext context = new StreamingContext();
            ArgumentNullException compilation = Assert.Throws<ArgumentNullException>(() => new EntityCompilationException("x").GetObjectData(null, context));
            ArgumentNullException error = Assert.Throws<ArgumentNullException>(() => new EntityErrorException("x").GetObjectData(null, context));
            Assert.Equal("info", compilation.ParamName);
            Assert.Equal("info", error.ParamName);
            // StartsWith is used because ArgumentNullException appends the parameter name to the
            // message.
            Assert.StartsWith("The serialization info must not be null.", error.Message);
        }

        [Fact]
        public void SerializationKeepsElementAndOriginalException()
        {
            EntityCompilationException compilation = RoundTrip(new EntityCompilationException("bad", new EntityElement("Shop.es", 3, 7)));
            Assert.Equal("bad", compilation.Message);
            Assert.Equal("Shop.es", compilation.Element.FileName);
            Assert.Equal(3, compilation.Element.Line);
            Assert.Equal(7, compilation.Element.Column);

            // The middle argument is null here, so only the message and the original exception are
            // checked.
            EntityErrorException error = RoundTrip(new EntityErrorException("failed", null, new InvalidOperationException("original")));
            Assert.Equal("failed", error.Message);
            Assert.IsType<InvalidOperationException>(error.OriginalException);
            Assert.Equal("original", error.OriginalException.Message);
        }
    }
}
