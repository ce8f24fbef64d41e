/*
 * A serializable record of one parameter's Id, DataType name and Size.
 */
using System;

namespace Device
{
    [Serializable]
    public class RestoreParam
    {
        public int Id { get; set; }
        public string DataType { get; set; }
        public int Size { get; set; }
    }
}
