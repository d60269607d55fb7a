/*
 * Holds one transferred file's database id, CRC and data chunks; Data starts as an empty list.
 */
using System.Collections.Generic;

namespace NorveTor.JsonModel
{
    public class SimpleTransferFile
    {        
        public long dbId { get; set; }
        public uint CRC { get; set; }

        private IList<Data> _data = new List<Data>();
        public IList<Data> Data { get { return _data; } set { _data = value; } }
    }
}
