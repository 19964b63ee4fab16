/*
 * Checks that DataContractSerializer writes ServiceTools.MiraCal as a ServiceTools element in the
 * contract namespace, with the member name as text, and reads it back as the same value.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using ChallengeResponseTool.DsmService;
using Xunit;

namespace MIDENIA.Tests
{
    public class ServiceToolsTests
    {
        [Fact]
        public void DataContractSerializerWritesAndReadsTheContractName()
        {
            var serializer = new DataContractSerializer(typeof(ServiceTools));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, ServiceTools.MiraCal);

            Assert.Equal("<ServiceTools xmlns=\"http://schemas.datacontract.org/2004/07/DSMApplication.Service.V1.Models\">MiraCal</ServiceTools>", Encoding.UTF8.GetString(stream.ToArray()));
            // The stream is rewound so that ReadObject reads from the start rather than from where
            // writing ended.
            stream.Position = 0;
            Assert.Equal(ServiceTools.MiraCal, serializer.ReadObject(stream));
        }
    }
}
