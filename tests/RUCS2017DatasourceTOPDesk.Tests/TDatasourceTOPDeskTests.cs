/*
 * Runs TDatasourceTOPDesk end to end against an in-process TTOPDeskServer. The constructor builds
 * one operator, 150 generated persons and three branches, starts the server on a free loopback
 * port, and records every LogEvent line in mLog. xUnit creates a new instance, and with it a new
 * server and datasource, for each test, then calls Dispose to close the listener. Each test calls
 * Initialize with JSON settings, which are validated and used to log in. It then pulls rows with
 * GetDatasourceRows and checks columns by position in the order of the eleven fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BravaLor.Datasource2;
using Newtonsoft.Json.Linq;
using RUCS2017DatasourceTOPDesk;
using TOPDeskServer;
using Xunit;

namespace RUCS2017DatasourceTOPDesk.Tests
{
    public class TDatasourceTOPDeskTests : IDisposable
    {
        private readonly TTOPDeskServer mServer;
        private readonly string mUrl;
        private readonly TDatasourceTOPDesk mDatasource = new TDatasourceTOPDesk();
        private readonly List<string> mLog = new List<string>();
        public TDatasourceTOPDeskTests()
        {
            // Person 2 has a null phone and an empty mobile, and person 1 has the same number in
            // both. Every other person has two different numbers, and the emails carry surrounding
            // spaces.
            var LPersons = new JArray(Enumerable.Range(1, 150).Select(aNumber => new JObject
            {
                ["id"] = "p-" + aNumber,
                ["dynamicName"] = "Person " + aNumber,
                ["phoneNumber"] = aNumber == 2 ? null : "1" + aNumber,
                ["mobileNumber"] = aNumber == 2 ? "" : aNumber == 1 ? "11" : "2" + aNumber,
                ["email"] = " p" + aNumber + "@example.com ",
                ["city"] = "Delft",
                ["branch"] = new JObject { ["name"] = "Head office" }
            }));
            var LBranches = JArray.Parse(@"[
                { id: 'b-1', name: 'Head office', phone: '0100', email: 'office@example.com', address: { street: 'Damrak', number: '1', city: 'Amsterdam', country: { name: 'Netherlands' } } },
                { id: 'b-2', name: 'No phone', phone: '', address: null },
                { id: 'b-3', name: 'Field office', phone: '0300', address: null } ]");
            var LData = new JObject { ["operators"] = JArray.Parse("[{ loginName: 'api', password: 'secret' }]"), ["persons"] = LPersons, ["branches"] = LBranches };
            // Binding to port 0 lets the OS pick a free port. The finder is stopped again so that
            // the server's HttpListener can take that port.
            var LPortFinder = new TcpListener(IPAddress.Loopback, 0);
            LPortFinder.Start();
            var LPort = ((IPEndPoint)LPortFinder.LocalEndpoint).Port;
            LPortFinder.Stop();
            mServer = new TTOPDeskServer(LPort, LData);
            mServer.Start();
            mUrl = "http://localhost:" + LPort;
            mDatasource.LogEvent += (aLevel, aMessage) => mLog.Add(aLevel + ": " + aMessage);
        }
        public void Dispose()
        {
            mServer.Stop();
        }
        private string Settings(string aUrl, string aUserName, string aPassword)
        {
            return new JObject { ["Url"] = aUrl, ["UserName"] = aUserName, ["Password"] = aPassword }.ToString();
        }
        private List<string[]> ImportAll()
        {
            mDatasource.Initialize(Settings(mUrl, "api", "secret"), true);
            var LRows = new List<string[]>();
            var LIndex = 0;
            // GetDatasourceRows appends to the same list on every call, so the empty body simply
            // repeats the call until it returns false.
            while (mDatasource.GetDatasourceRows(ref LIndex, 1000, null, LRows))
            {
            }
            Assert.False(mDatasource.Failed);
            return LRows;
        }
        [Fact]
        public void ConnectDescribesTheElevenFields()
        {
            mDatasource.Initialize(Settings(mUrl, "api", "secret"), true);
            Assert.Equal(new[] { "Identifier String", "DisplayName DisplayName", "PhoneNumber PhoneNumber", "PhoneLabel String", "Type String", "PopUpUri PopUpUri",
                "Organization Organization", "Email Email", "Address Address", "City City", "Country Country" },
                mDatasource.DatasourceFields.Select(aField => aField.Identifier + " " + aField.FieldType));
        }
        [Fact]
        public void BadSettingsAndBadLoginFail()
        {
            // The text null parses to a JSON null rather than an object, and Initialize rejects it
            // with ArgumentException. An empty Url, UserName or Password gives
            // ArgumentNullException naming that setting.
            Assert.Throws<ArgumentException>(() => mDatasource.Initialize("null", true));
            Assert.Equal("Url", Assert.Throws<ArgumentNullException>(() => mDatasource.Initialize(Settings("", "api", "secret"), true)).ParamName);
            Assert.Equal("UserName", Assert.Throws<ArgumentNullException>(() => mDatasource.Initialize(Settings(mUrl, "", "secret"), true)).ParamName);
            Assert.Equal("Password", Assert.Throws<ArgumentNullException>(() => mDatasource.Initialize(Settings(mUrl, "api", ""), true)).ParamName);
            // A wrong password gets a redirect to the server's login form instead of a token.
            // Initialize logs an error and then throws a plain Exception.
            var LException = Assert.Throws<Exception>(() => mDatasource.Initialize(Settings(mUrl, "api", "wrong"), true));
            Assert.Equal("Unable to retrieve authorizationtoken. Please check your settings.", LException.Message);
            Assert.Contains(mLog, aLine => aLine.StartsWith("Error: Unable to retrieve authorizationtoken."));
        }
        [Fact]
        public void PersonsGiveARowPerDistinctNumberOverAllPages()
        {
            // Column 4 is Type. Persons 3 to 150 give one row each for phone and mobile (148 × 2),
            // person 1's equal numbers give one row, and person 2 gives none: 297 rows over 149
            // identifiers.
            var LRows = ImportAll().Where(aRow => aRow[4] == "Person").ToList();
            Assert.Equal(149, LRows.Select(aRow => aRow[0]).Distinct().Count());
            Assert.Equal(148 * 2 + 1, LRows.Count);
            // The pop-up link drops the hyphen from the id (p-1 gives unid=p1). The email is
            // trimmed, and the branch name fills Organization.
            Assert.Equal(new[] { "p-1", "Person 1", "11", "", "Person", mUrl + "/tas/secure/contained/person?unid=p1", "Head office", "p1@example.com", "", "Delft", "" },
                Assert.Single(LRows, aRow => aRow[0] == "p-1"));
            Assert.DoesNotContain(LRows, aRow => aRow[0] == "p-2");
            // p-150 lies beyond the first 100 persons, so this shows the later page was read.
            Assert.Equal(new[] { "1150", "2150" }, LRows.Where(aRow => aRow[0] == "p-150").Select(aRow => aRow[2]));
        }
        [Fact]
        public void BranchesWithAPhoneGiveAnOrganizationRow()
        {
            // b-2 has an empty phone and gives no row. b-1 joins street and number into Address,
            // while b-3, with a null address and no email, gets empty strings.
            var LRows = ImportAll().Where(aRow => aRow[4] == "Organization").ToList();
            Assert.Equal(2, LRows.Count);
            Assert.Equal(new[] { "b-1", "", "0100", "", "Organization", mUrl + "/tas/secure/contained/branch?unid=b1", "Head office", "office@example.com", "Damrak 1", "Amsterdam", "Netherlands" }, LRows[0]);
            Assert.Equal(new[] { "b-3", "", "0300", "", "Organization", mUrl + "/tas/secure/contained/branch?unid=b3", "Field office", "", "", "", "" }, LRows[1]);
        }
        [Fact]
        public void RowsComeInBatchesUntilTheLast()
        {
            mDatasource.Initialize(Settings(mUrl, "api", "secret"), true);
            var LBatches = new List<string>();
            var LIndex = 0;
            var LMore = true;
            while (LMore)
            {
                var LRows = new List<string[]>();
                LMore = mDatasource.GetDatasourceRows(ref LIndex, 1, null, LRows);
                LBatches.Add(LMore + " " + LIndex);
            }
            // A request size of 1 does not limit a batch: the index jumps to 100 and then 150 as
            // pages of persons are read, then to 151 and 153 for the branches. It ends at 150
            // persons plus 3 branches, not at the 299 rows.
            Assert.Equal(new[] { "True 100", "True 150", "True 151", "False 153" }, LBatches);
            Assert.Contains("Debug: TOPDesk persons query finished with 150 items", mLog);
            Assert.Contains("Debug: TOPDesk branchdetails queries finished with 3 items", mLog);
        }
        [Fact]
        public void AServerLostDuringTheImportSetsFailed()
        {
            mDatasource.Initialize(Settings(mUrl, "api", "secret"), true);
            // Initialize has already logged in, so the first persons request fails.
            // GetDatasourceRows then returns false rather than throwing, and sets Failed.
            mServer.Stop();
            var LIndex = 0;
            Assert.False(mDatasource.GetDatasourceRows(ref LIndex, 1000, null, new List<string[]>()));
            Assert.True(mDatasource.Failed);
            Assert.Contains(mLog, aLine => aLine.StartsWith("Error: Error querying persons: "));
        }
    }
}
