/*
 * A mask identified by program and mask name, with field values keyed by name; FieldData starts
 * empty.
 */
using System.Collections.Generic;

namespace ELVAZO.NetworkClient.Model
{
    public class MaskFile
    {
        public string ProgramName { get; set; }
        public string MaskName { get; set; }
        public Dictionary<string, string> FieldData { get; set; }

        public MaskFile()
        {
            FieldData = new Dictionary<string, string>();
        }
    }
}
