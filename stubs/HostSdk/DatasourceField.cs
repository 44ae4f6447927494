// Stand-in for the host program's datasource SDK: a field that a datasource delivers.
using System;

namespace BravaLor.Datasources.RUS2015
{
    public enum DatasourceFieldType
    {
        String,
        StringFromExpression,
        Phone,
        Hyperlink
    }

    public class DatasourceField
    {
        public String Identifier { get; set; }
        public String FieldLabel { get; set; }
        public DatasourceFieldType FieldType { get; set; }
    }
}
