// Stand-in for the ERP's DI API (a Windows COM server that cannot run here), with only the members
// that PicklistUpdate calls. A company database is one XML file, <Server>/<CompanyDB>.xml:
// <Company><User Name="" Password=""/><Order DocEntry=""><Line LineNum=""><Batch BatchNumber="" Quantity=""/>
// </Line></Order><PickList AbsEntry=""><Line LineNumber=""><Batch .../><Bin BinAbsEntry="" Quantity=""
// SerialAndBatchNumbersBaseLine=""/></Line></PickList></Company>
// Loaded objects are changed in memory; only Update writes them back to the file.
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SAPbobsCOM
{
    public enum BoObjectTypes { oOrders, oPickLists }

    public enum BoDataServerTypes { dst_HANADB, dst_MSSQL2008, dst_MSSQL2012, dst_MSSQL2014, dst_MSSQL2016 }

    public class Company
    {
        int lastErrorCode;
        string lastErrorDescription = "";

        public string Server { get; set; }
        public string CompanyDB { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// UseTrusted, DbServerType, DbUserName and DbPassword are stored but never read in this
        /// stub, since Connect only looks for the file and matches the user name and password,
        /// whereas the DI API uses these settings to reach the database server.
        /// </summary>
        public bool UseTrusted { get; set; }
        public BoDataServerTypes DbServerType { get; set; }
        public string DbUserName { get; set; }
        public string DbPassword { get; set; }

        internal string FilePath => Path.Combine(Server, CompanyDB + ".xml");

        public int Connect()
        {
            if (!File.Exists(FilePath)) return Fail(-1, "Company database not found: " + FilePath);

            var known = XDocument.Load(FilePath).Root.Elements("User")
                .Any(u => (string)u.Attribute("Name") == UserName && (string)u.Attribute("Password") == Password);
            return known ? 0 : Fail(-2, "Wrong user name or password");
        }

        public dynamic GetBusinessObject(BoObjectTypes type) =>
            type == BoObjectTypes.oOrders ? new Documents(this) : new PickLists(this);

        public void GetLastError(out int errCode, out string errMsg)
        {
            errCode = lastErrorCode;
            errMsg = lastErrorDescription;
        }

        public string GetLastErrorDescription() => lastErrorDescription;

        internal int Fail(int code, string description)
        {
            lastErrorCode = code;
            lastErrorDescription = description;
            return code;
        }
    }

    /// <summary>An order or pick list, held as a copy of its element until Update.</summary>
    public abstract class BusinessObject
    {
        readonly Company company;
        readonly string elementName, keyName;
        XElement loaded;

        protected BusinessObject(Company company, string elementName, string keyName)
        {
            this.company = company;
            this.elementName = elementName;
            this.keyName = keyName;
        }

        public bool GetByKey(int key)
        {
            loaded = XDocument.Load(company.FilePath).Root.Elements(elementName)
                .FirstOrDefault(e => (int)e.Attribute(keyName) == key);
            Load(loaded ?? new XElement(elementName));
            return loaded != null;
        }

        protected abstract void Load(XElement element);

        public int Update()
        {
            if (loaded == null) return company.Fail(-3, "No " + elementName + " is loaded");

            var saved = new XElement(loaded);
            saved.Descendants("Batch").Where(b => BatchNumbers.IsEmpty(b)).Remove();
            saved.Descendants("Bin").Where(b => BinAllocations.IsEmpty(b)).Remove();

            var file = XDocument.Load(company.FilePath);
            file.Root.Elements(elementName).First(e => (int)e.Attribute(keyName) == (int)loaded.Attribute(keyName)).ReplaceWith(saved);
            file.Save(company.FilePath);
            return 0;
        }
    }

    public class Documents : BusinessObject
    {
        internal Documents(Company company) : base(company, "Order", "DocEntry") { }

        public DocumentLines Lines { get; private set; }

        protected override void Load(XElement element) => Lines = new DocumentLines(element);
    }

    public class PickLists : BusinessObject
    {
        internal PickLists(Company company) : base(company, "PickList", "AbsEntry") { }

        public PickListsLines Lines { get; private set; }

        protected override void Load(XElement element) => Lines = new PickListsLines(element);
    }

    /// <summary>A cursor over the child elements of one name.</summary>
    public abstract class Cursor
    {
        readonly XElement parent;
        readonly XName name;
        int current;

        internal Cursor(XElement parent, XName name)
        {
            this.parent = parent;
            this.name = name;
        }

        public int Count => parent.Elements(name).Count();

        public void SetCurrentLine(int lineNum) => current = lineNum;

        protected XElement Current => parent.Elements(name).ElementAt(current);

        /// <summary>Appends an empty entry after the others of its name and makes it current.</summary>
        protected void AddEntry()
        {
            var entry = new XElement(name);
            var last = parent.Elements(name).LastOrDefault();
            if (last == null) parent.Add(entry); else last.AddAfterSelf(entry);
            current = Count - 1;
        }
    }

    public class DocumentLines : Cursor
    {
        internal DocumentLines(XElement order) : base(order, "Line") { }

        public int LineNum => (int)Current.Attribute("LineNum");

        public BatchNumbers BatchNumbers => new BatchNumbers(Current);
    }

    public class PickListsLines : Cursor
    {
        internal PickListsLines(XElement pickList) : base(pickList, "Line") { }

        public int LineNumber => (int)Current.Attribute("LineNumber");

        public BatchNumbers BatchNumbers => new BatchNumbers(Current);

        public BinAllocations BinAllocations => new BinAllocations(Current);
    }

    /// <summary>A line's batches or bins; a line with none holds one empty entry.</summary>
    public abstract class Allocations : Cursor
    {
        internal Allocations(XElement line, XName name) : base(line, name)
        {
            if (Count == 0) AddEntry();
        }

        /// <summary>
        /// In this stub Quantity can only be set, while the DI API also lets it be read.
        /// </summary>
        public double Quantity { set => Current.SetAttributeValue("Quantity", value); }

        public void Add() => AddEntry();
    }

    public class BatchNumbers : Allocations
    {
        internal BatchNumbers(XElement line) : base(line, "Batch") { }

        internal static bool IsEmpty(XElement batch) => string.IsNullOrEmpty((string)batch.Attribute("BatchNumber"));

        public string BatchNumber
        {
            get => (string)Current.Attribute("BatchNumber") ?? "";
            set => Current.SetAttributeValue("BatchNumber", value);
        }
    }

    public class BinAllocations : Allocations
    {
        internal BinAllocations(XElement line) : base(line, "Bin") { }

        internal static bool IsEmpty(XElement bin) => ((int?)bin.Attribute("BinAbsEntry") ?? 0) < 1;

        public int BinAbsEntry
        {
            get => (int?)Current.Attribute("BinAbsEntry") ?? 0;
            set => Current.SetAttributeValue("BinAbsEntry", value);
        }

        public int SerialAndBatchNumbersBaseLine { set => Current.SetAttributeValue("SerialAndBatchNumbersBaseLine", value); }
    }
}
