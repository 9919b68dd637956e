/*
 * Acts as a host node exposing eight bit inputs C.0–C.7, eight bit outputs B.0–B.7, four byte
 * inputs A.0–A.3 and a connection flag. Initialize creates the sockets and starts three threads
 * running the IOPortsValue loops. Each Update copies the connection flag, packs the C inputs into
 * one integer for the send loop, and unpacks the latest port B value onto the outputs. Destroy
 * stops the loops and disposes the pipe.
 */
using System;
using System.Collections;
using System.Threading;
using ConnectIO.Plugins;

namespace AXE000_PE6PLUGINV5
{
    [Name("AutoProg PIC28X2")]
    [Category("PICAXE Editor 6")]
    public class Picaxe28X2 : CustomNode
    {
        #region Private fields

        private SocketByteInput[] ByteInputs;
        private SocketBitInput[] BitInputs;
        private SocketBitOutput[] BitOutputs;
        private SocketBitOutput Connected;
        private IOPortsValue PortsValue;

        private Thread PipeClientConnect;
        private Thread PipeClientRead;
        private Thread PipeClientSend;

        #endregion Private fields

        #region Private methods

        /// <summary>
        ///     Return the bit array passed as an integer
        /// </summary>
        /// <param name="bitArray">Bit array to be converted into integer</param>
        /// <returns></returns>
        public int getIntFromBitArray(BitArray bitArray)
        {
            int IntValue = 0;
            var n = 0;
            while (n < bitArray.Count)
            {
                // Bit n adds 2^n, so bits 0 and 2 set give 1 + 4 = 5. With eight bits the total is
                // at most 255.
                if (bitArray[n])
                    IntValue += Convert.ToInt16(Math.Pow(2, n));
                ++n;
            }

            return IntValue;
        }

        /// <summary>
        ///     Sends the C inputs to the simulator as one integer and sets the B outputs from PortB
        /// </summary>
        public void Communicate()
        {
            // Eight bits match the eight C inputs, and input C.i becomes bit i.
            var PortCBits = new BitArray(8);
            var cnt = 0;
            foreach (var BitInput in BitInputs)
            {
                PortCBits[cnt] = BitInput.Value;
                cnt += 1;
            }

            PortsValue.SetPortCValue(getIntFromBitArray(PortCBits));
            // Writes the value in binary, padded to eight characters, so 5 becomes "00000101".
            var PortBDigits = Convert.ToString(PortsValue._PortBValue, 2).PadLeft(8, '0').ToCharArray();

            for (var i = 0; i < 8; i++)
                BitOutputs[i].Value = PortBDigits[7 - i] == '1';
        }

        #endregion Private methods

        #region Public methods

        public override void Initialize()
        {
            BitInputs = new SocketBitInput[8];
            ByteInputs = new SocketByteInput[4];
            BitOutputs = new SocketBitOutput[8];

            // Reports whether the pipe link to the simulator is up.
            Connected = CreateSocketBitOutput("Connecté");

            for (var i = 0; i < ByteInputs.Length; i++)
                ByteInputs[i] = CreateSocketByteInput("A." + i);
            for (var i = 0; i < BitInputs.Length; i++)
                BitInputs[i] = CreateSocketBitInput("C." + i);
            for (var i = 0; i < BitOutputs.Length; i++)
                BitOutputs[i] = CreateSocketBitOutput("B." + i);


            // The loops read and write this shared object, which Update also reads each cycle.
            PortsValue = new IOPortsValue();
            PipeClientConnect = new Thread(PortsValue.PipeConnect);
            PipeClientRead = new Thread(PortsValue.PipeRead);
            PipeClientSend = new Thread(PortsValue.PipeSend);


            PipeClientConnect.Start();
            // Spins until the connect thread is running before starting the read and send threads.
            do
            {
            } while (!PipeClientConnect.IsAlive);

            PipeClientRead.Start();
            PipeClientSend.Start();
        }

        /// <summary>
        /// The reported connection state comes from whichever loop last set _Connected.
        /// </summary>
        public override void Update(long cycleTime)
        {
            Connected.Value = PortsValue._Connected;
            Communicate();
        }

        public override void Reset()
        {
        }

        public override void Destroy()
        {
            // The loops exit on their next check of the stop flag, after which the pipe client is
            // disposed.
            PortsValue.StopThreads();
            PortsValue._PipeClient.Dispose();
        }

        #endregion Public methods
    }
}
