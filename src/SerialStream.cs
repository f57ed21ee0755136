using System.IO;

namespace CommLib
{
    /// <summary>
    /// ï¿½Vï¿½ï¿½ï¿½Aï¿½ï¿½ï¿½Xï¿½gï¿½ï¿½ï¿½[ï¿½ï¿½ï¿½Nï¿½ï¿½ï¿½X
    /// </summary>
    public class SerialStream : Stream
    {
        /// <summary>
        /// ï¿½Vï¿½ï¿½ï¿½Aï¿½ï¿½IOï¿½Nï¿½ï¿½ï¿½Xï¿½Iï¿½uï¿½Wï¿½Fï¿½Nï¿½gï¿½ÏŒï¿½
        /// </summary>
        private SerialIO m_pSerialIO;

        /// <summary>
        /// ï¿½Rï¿½ï¿½ï¿½Xï¿½gï¿½ï¿½ï¿½Nï¿½^
        /// </summary>
        /// <param name="SerialIOClass">ï¿½Vï¿½ï¿½ï¿½Aï¿½ï¿½IOï¿½Nï¿½ï¿½ï¿½Xï¿½Iï¿½uï¿½Wï¿½Fï¿½Nï¿½gï¿½Qï¿½ï¿½</param>
        public SerialStream(SerialIO SerialIOClass)
        {
            m_pSerialIO = SerialIOClass;
        }

        /// <summary>
        /// ï¿½Rï¿½ï¿½ï¿½Xï¿½gï¿½ï¿½ï¿½Nï¿½^
        /// </summary>
        public SerialStream()
        {
            m_pSerialIO = null;
        }

        /// ----------------------------------------------------------------
        /// Æ° Stream ÌI[o[Cho

        /// <summary>
        /// ÊM|[gªV[NÂ\
        /// </summary>
        public override bool CanSeek
        {
            // A serial line has no positions, so Seek, Length and Position are inert and callers
            // must rely on Read and Write alone.
            get { return false; }
        }

        /// <summary>
        /// ÊM|[gªÇÝÝÂ\
        /// </summary>
        public override bool CanRead
        {
            get { return true; }
        }

        /// <summary>
        /// ÊM|[gª«ÝÂ\
        /// </summary>
        public override bool CanWrite
        {
            get { return true; }
        }

        /// <summary>
        /// ÊM|[gCX^XªÞø·éoCgôµ½Ì·³
        /// </summary>
        public override long Length
        {
            get { return 0; }
        }

        /// <summary>
        /// ÊM|[gªQÆ?´¢?ÊuÌæ¾EÝè 
        /// </summary>
        public override long Position
        {
            // Always reports zero and ignores assignment, matching CanSeek being false.
            get { return 0; }
            set { }
        }

        /// <summary>
        /// ?ÝÝ
        /// </summary>
        /// <param name="data">?ÝÝoCgz?Ôp</param>
        /// <param name="offset">?ÝÝoCgz?JnObZbg</param>
        /// <param name="size">?ÝÝÅå·³</param>
        /// <returns>?ÝÝÛÛªÙßoCg</returns>
        public override int Read(byte[] data, int offset, int size)
        {
            // Without an attached SerialIO (the parameterless constructor) reads fail with
            // CommException 133.
            if (m_pSerialIO != null)
                return m_pSerialIO.Receive(data, offset, size);
            else
                throw new CommException(133, 0);
        }

        /// <summary>
        /// ?ÝÝoCgõä½
        /// </summary>
        public override void Flush()
        {
            // No null check here, so Flush on a stream built without a SerialIO fails before
            // reaching the port.
            m_pSerialIO.FlushComm(0);
        }

        /// <summary>
        /// æÝÊuEÊupÈÇðÝè·é 
        /// </summary>
        /// <param name="pos">³VÊu</param>
        /// <param name="origin">æßÝÊuI_¹dlÌæZbg</param>
        /// <returns>Vµ¢ZobNÊu·é </returns>
        public override long Seek(long pos, SeekOrigin origin)
        {
            // Always returns zero whatever pos and origin are.
            return 0;
        }

        /// <summary>
        /// CX^XÌT=³ð³é
        /// </summary>
        /// <param name="length">V³</param>
        public override void SetLength(long length)
        {
        }

        /// <summary>
        /// «Ýð^¤
        /// </summary>
        /// <param name="buf">«Ý|[gÖÌIuWFNg</param>
        /// <param name="offset">IuWFNg¨Ñ|[gÛ§Öw·JnÊu»z?Û§Jnª«Ýégï的 0 </param>
        /// <param name="size">«Ýª½é ³Ì©</param>
        public override void Write(byte[] buf, int offset, int size)
        {
            if (m_pSerialIO != null)
                m_pSerialIO.Send(buf, offset, size);
            else
                throw new CommException(133, 0);
        }

        public void SuppressFinalize()
        {
            // Only stops the finalizer for this instance; the SerialIO is left open and untouched.
            System.GC.SuppressFinalize(this);
        }
    } //-- class SerialStream
}
