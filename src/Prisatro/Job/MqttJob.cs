/*
 * Acts as a job handler that publishes a payload over MQTT. The PublishFile step reads its bytes
 * either from the data stream in the Stream attribute or from the file at Path. It then sends them
 * to Topic with at-most-once delivery and waits for the client to finish.
 */
using MQTTnet.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Prisatro.Data;
using System.IO;
using MQTTnet;
using MQTTnet.Protocol;

namespace Prisatro.Job
{
    public class MqttJob : IJobHandler
    {
        private IMqttClient client;
        public MqttJob(IMqttClient client)
        {
            this.client = client;
        }


        /// <summary>
        /// Accepts every name; ExecuteJob throws NotImplementedException for anything but
        /// PublishFile.
        /// </summary>
        public bool CanExecuteJob(string name, JobAttributes attributes)
        { return true; }

        public void ExecuteJob(string name, JobAttributes attributes)
        {
            if (name == "PublishFile")
            {
                IDataElement srcElement = attributes.GetObject<IDataElement>("Base", null);
                byte[] bytes;
                // Stream takes precedence over Path, and the stream is copied from its current
                // position, so an already-read stream yields fewer or no bytes.
                if (attributes.ContainsKey("Stream"))
                {
                    IDataStream stream = attributes.GetObject<IDataStream>("Stream", null);
                    using (MemoryStream localStream = new MemoryStream())
                    {
                        stream.Stream.CopyTo(localStream);
                        localStream.Flush();
                        bytes = localStream.ToArray();
                        localStream.Close();
                    }
                }
                else if (attributes.ContainsKey("Path"))
                {
                    // FileMode.Open throws FileNotFoundException when Path does not exist, and the
                    // whole file is buffered in memory.
                    using (Stream localStream = new FileStream(attributes.GetString("Path", null), FileMode.Open))
                    {
                        bytes = new byte[localStream.Length];
                        // Read is called until the file is read, since one call may return fewer
                        // bytes; files over 2 GB cannot fit the int length.
                        int offset = 0, read;
                        while (offset < bytes.Length && (read = localStream.Read(bytes, offset, bytes.Length - offset)) > 0)
                        { offset += read; }
                        localStream.Close();
                    }
                }
                else
                { throw new NotImplementedException(); }

                string topic = attributes.GetString("Topic", null);
                // Waiting on the task makes the step synchronous, and a failed publish surfaces as
                // an AggregateException from Wait.
                Task t = client.PublishBinaryAsync(topic, bytes, MqttQualityOfServiceLevel.AtMostOnce);
                t.Wait();

            }
            else { throw new NotImplementedException(); }
        }

    }
}
