// Stand-in for the maker's DataTransfer library, which can't be had: only the members that
// AppErrorReport calls. SymCryptoEngine hands the work to System.Security.Cryptography (AES);
// DTClient sends and receives length-prefixed UTF-8 messages over a real TCP connection, firing
// its callbacks on its own thread. The environment variable DTCLIENT_HOST, when set, is connected
// to in place of the host that Connect is given.
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace DataTransfer
{
    public class Constants
    {
        public struct stErrorDetail
        {
            public string ErrorText;
        }
    }
}

namespace DataTransfer.Cryptography
{
    public class SymCryptoEngine
    {
        private byte[] gKey;
        private byte[] gIV;

        /// <summary>
        /// The key and IV as one Base64 text, 64 chars long.
        /// </summary>
        public string EncryptionKeys
        {
            get
            {
                byte[] All = new byte[gKey.Length + gIV.Length];
                gKey.CopyTo(All, 0);
                gIV.CopyTo(All, gKey.Length);
                return Convert.ToBase64String(All);
            }
            set
            {
                byte[] All = Convert.FromBase64String(value);
                gKey = new byte[32];
                gIV = new byte[All.Length - 32];
                Array.Copy(All, gKey, 32);
                Array.Copy(All, 32, gIV, 0, gIV.Length);
            }
        }

        public void GenerateKeys()
        {
            using (Aes A = Aes.Create())
            {
                A.KeySize = 256;
                A.GenerateKey();
                A.GenerateIV();
                gKey = A.Key;
                gIV = A.IV;
            }
        }

        public string Encrypt(string PlainText)
        {
            byte[] Data = Encoding.UTF8.GetBytes(PlainText);
            using (Aes A = Aes.Create())
                return Convert.ToBase64String(A.CreateEncryptor(gKey, gIV).TransformFinalBlock(Data, 0, Data.Length));
        }

        public string Decrypt(string CipherText)
        {
            byte[] Data = Convert.FromBase64String(CipherText);
            using (Aes A = Aes.Create())
                return Encoding.UTF8.GetString(A.CreateDecryptor(gKey, gIV).TransformFinalBlock(Data, 0, Data.Length));
        }
    }
}

namespace DataTransfer.Client
{
    public class DTClient
    {
        public delegate void DataRecived(byte[] pData);
        public delegate void OnConnectDisconnect();
        public delegate void OnError(DataTransfer.Constants.stErrorDetail TheError);

        public DataRecived cbDataRecived;
        public OnConnectDisconnect cbOnConnect;
        public OnConnectDisconnect cbOnDisconnect;
        public OnError cbOnError;

        private TcpClient gClient;

        public void Connect(string Host, int Port)
        {
            string HostSetting = Environment.GetEnvironmentVariable("DTCLIENT_HOST");
            if (!string.IsNullOrEmpty(HostSetting))
                Host = HostSetting;
            Thread Worker = new Thread(() => Run(Host, Port));
            Worker.IsBackground = true;
            Worker.Start();
        }

        public void SendString(string Text)
        {
            byte[] Data = Encoding.UTF8.GetBytes(Text);
            byte[] Len = BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder(Data.Length));
            NetworkStream Stream = gClient.GetStream();
            Stream.Write(Len, 0, 4);
            Stream.Write(Data, 0, Data.Length);
        }

        public string GetStringFromBytes(byte[] pData)
        {
            return Encoding.UTF8.GetString(pData);
        }

        public void CloseConnection()
        {
            gClient.Close();
        }

        private void Run(string Host, int Port)
        {
            try
            {
                gClient = new TcpClient(Host, Port);
            }
            catch (Exception ex)
            {
                Constants.stErrorDetail Error = new Constants.stErrorDetail();
                Error.ErrorText = ex.Message;
                if (cbOnError != null) cbOnError(Error);
                return;
            }
            if (cbOnConnect != null) cbOnConnect();
            try
            {
                BinaryReader Reader = new BinaryReader(gClient.GetStream());
                while (true)
                {
                    int Len = System.Net.IPAddress.NetworkToHostOrder(Reader.ReadInt32());
                    byte[] Data = Reader.ReadBytes(Len);
                    if (cbDataRecived != null) cbDataRecived(Data);
                }
            }
            catch
            { }
            gClient.Close();
            if (cbOnDisconnect != null) cbOnDisconnect();
        }
    }
}
