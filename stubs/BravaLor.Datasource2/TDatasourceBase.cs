// Stand-in for the maker's datasource framework BravaLor.Datasource2, which can't be had here.
// Written from its one caller, TDatasourceTOPDesk, plus the few public calls through which a host runs a datasource.
using System;
using System.Collections.Generic;

namespace BravaLor.Datasource2
{
    public enum TDatasourceFieldTypeEnum
    {
        String,
        DisplayName,
        PhoneNumber,
        PopUpUri,
        Organization,
        Email,
        Address,
        City,
        Country
    }
    public enum TDatasourceStatusEnum
    {
        StatusImport
    }
    public enum TDatasourceLogLevelEnum
    {
        Debug,
        Error
    }
    public class TDatasourceField
    {
        public string Identifier { get; set; }
        public string FieldLabel { get; set; }
        public TDatasourceFieldTypeEnum FieldType { get; set; }
        public bool Disabled { get; set; }
    }
    public abstract class TDatasourceBase
    {
        public event Action<TDatasourceLogLevelEnum, string> LogEvent;
        public event Action<TDatasourceStatusEnum, int, Nullable<int>> ProgressInfoEvent;
        public List<TDatasourceField> DatasourceFields { get; } = new List<TDatasourceField>();
        public bool Failed { get; protected set; }
        public void Initialize(string aJsonDatasourceSettings, bool aFullImport)
        {
            InitializeDatasource(aJsonDatasourceSettings, aFullImport);
        }
        public bool GetDatasourceRows(ref int aIndex, int aRequestSize, Nullable<int> aTotal, List<string[]> aList)
        {
            return AddDatasourceRows(ref aIndex, aRequestSize, aTotal, aList);
        }
        protected abstract void CreateDatasourceFields();
        protected abstract bool AddDatasourceRows(ref int aIndex, int aRequestSize, Nullable<int> aTotal, List<string[]> aList);
        protected virtual void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            Failed = false;
            DatasourceFields.Clear();
            CreateDatasourceFields();
        }
        protected void AddDatasourceField(TDatasourceField aField)
        {
            DatasourceFields.Add(aField);
        }
        protected void FireLogEvent(TDatasourceLogLevelEnum aLevel, string aMessage)
        {
            LogEvent?.Invoke(aLevel, aMessage);
        }
        protected void FireProgressInfoEvent(TDatasourceStatusEnum aStatus, int aIndex, Nullable<int> aTotal)
        {
            ProgressInfoEvent?.Invoke(aStatus, aIndex, aTotal);
        }
    }
}
