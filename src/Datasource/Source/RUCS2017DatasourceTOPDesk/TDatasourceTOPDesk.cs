/*
 * Loads contacts from a remote REST API as rows for the base datasource class.
 * InitializeDatasource reads JSON settings, logs in with Basic credentials to get a token, and
 * fetches every branch id. Repeated AddDatasourceRows calls then page through persons 100 at a
 * time, and after that fetch one branch's details per step. Progress between calls lives in the
 * index and done fields, so initialization must run before any rows are requested. Each row holds
 * eleven trimmed strings, in the order of the fields declared in CreateDatasourceFields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BravaLor.Datasource2;
using System.IO;

namespace RUCS2017DatasourceTOPDesk
{
    /// <summary>
    /// Settings deserialized from the JSON settings string; InitializeDatasource rejects the import
    /// unless all three values are non-empty.
    /// </summary>
    public class TTOPDeskDatasourceSettings
    {
        /// <summary>
        /// Used as given for popup links, and with a trailing slash ensured for API calls.
        /// </summary>
        public string Url { get; set; }
        /// <summary>
        /// Sent only during Login, together with Password, as ISO-8859-1 Basic credentials.
        /// </summary>
        public string UserName { get; set; }
        public string Password { get; set; }
    }
    public class TDatasourceTOPDesk : TDatasourceBase
    {
        /// <summary>
        /// Url with a guaranteed trailing "/", so API paths can be appended directly.
        /// </summary>
        private string mBaseUrl = "";
        /// <summary>
        /// Response body from Login, sent in a TOKEN header on every later request.
        /// </summary>
        private string mAuthorizationToken = "";
        private TTOPDeskDatasourceSettings mSettings;
        /// <summary>
        /// Count of persons read so far, which is also the start offset of the next page request.
        /// </summary>
        private int mPersonIndex;
        /// <summary>
        /// Set once a page returns fewer than 100 persons.
        /// </summary>
        private bool mPersonsDone;
        /// <summary>
        /// Position in mBranches of the next branch to fetch; branches skipped for lacking a phone
        /// still advance it.
        /// </summary>
        private int mBranchIndex;
        /// <summary>
        /// Branch ids filled once by InitializeBranches; details are fetched lazily from this list.
        /// </summary>
        private List<string> mBranches = new List<string>();
        /// <summary>
        /// Fills aList until it holds aRequestSize rows or both sources are exhausted, resuming
        /// from the saved indexes on each call. A person page can add up to 200 rows (two numbers
        /// each), so the list may overshoot aRequestSize. Any exception sets Failed and returns
        /// false.
        /// </summary>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, Nullable<int> aTotal, List<string[]> aList)
        {
            // Progress events are throttled to at most one per second of TickCount time.
            int LLastTime = Environment.TickCount;
            try
            {
                // When this loop stops because the list is full, the persons state is kept, and
                // the next call continues from the same page offset.
                while (aList.Count < aRequestSize && !mPersonsDone)
                {
                    AddDatasourceRowsPersons(aList);
                    int LCurrentTime = Environment.TickCount;
                    if (LCurrentTime >= LLastTime + 1000)
                    {
                        LLastTime = LCurrentTime;
                        FireProgressInfoEvent(TDatasourceStatusEnum.StatusImport, mPersonIndex + mBranchIndex, aTotal);
                    }
                    if (mPersonsDone)
                    {
                        FireLogEvent(TDatasourceLogLevelEnum.Debug, "TOPDesk persons query finished with " + mPersonIndex + " items");
                    }
                }
            }
            catch (Exception ex)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Error, "Error querying persons: " + ex.Message);
                Failed = true;
                return false;
            }
            try
            {
                // Branches start only after persons are done: otherwise the loop above ended
                // because the list was full, and this condition is false as well.
                while (aList.Count < aRequestSize && mBranchIndex < mBranches.Count)
                {
                    AddDatasourceRowsBranch(aList);
                    int LCurrentTime = Environment.TickCount;
                    if (LCurrentTime >= LLastTime + 1000)
                    {
                        LLastTime = LCurrentTime;
                        FireProgressInfoEvent(TDatasourceStatusEnum.StatusImport, mPersonIndex + mBranchIndex, aTotal);
                    }
                    if (mBranchIndex >= mBranches.Count)
                    {
                        FireLogEvent(TDatasourceLogLevelEnum.Debug, "TOPDesk branchdetails queries finished with " + mBranchIndex + " items");
                    }
                }
            }
            catch (Exception ex)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Error, "Error querying branchdetails: " + ex.Message);
                Failed = true;
                return false;
            }
            // Counts source records, not rows. For example, 250 persons and 3 processed branches
            // give 253, whatever number of rows they produced.
            aIndex = mPersonIndex + mBranchIndex;
            // True means more records remain, so the caller should call again.
            return !(mPersonsDone && mBranchIndex >= mBranches.Count);
        }
        /// <summary>
        /// Fetches the single branch at mBranchIndex and adds at most one Organization row. If the
        /// request or parse throws, the index is not advanced and the caller marks the import
        /// failed.
        /// </summary>
        protected void AddDatasourceRowsBranch(List<string[]> aList)
        {
            var LRequest = (HttpWebRequest)WebRequest.Create(mBaseUrl + "tas/api/branches/id/" + mBranches[mBranchIndex]);
            LRequest.Accept = @"application/json";
            LRequest.ContentType = @"application/json";
            LRequest.Method = "GET";
            LRequest.Timeout = 60000;
            LRequest.Headers.Add(@"Authorization: TOKEN id=""" + mAuthorizationToken + @"""");
            using (var LResponse = (HttpWebResponse)LRequest.GetResponse())
            using (var LReader = new StreamReader(LResponse.GetResponseStream()))
            {
                string LResult = LReader.ReadToEnd();
                var LBranch = JObject.Parse(LResult);
                var LPhoneNumber = (string)LBranch["phone"];
                if (!string.IsNullOrEmpty(LPhoneNumber))
                {
                    var LIdentifier = (string)LBranch["id"];
                    var LDisplayName = (string)LBranch["name"];
                    var LEmail = (string)LBranch["email"];
                    var LAddress = "";
                    var LCity = "";
                    var LAddressObject = LBranch["address"];
                    var LCountry = "";
                    if (LAddressObject != null && LAddressObject.Type != JTokenType.Null)
                    {
                        LAddress = ((string)LAddressObject["street"] + " " + (string)LAddressObject["number"]);
                        LCity = (string)LAddressObject["city"];
                        var LCountryObject = LAddressObject["country"];
                        if (LCountryObject != null && LCountryObject.Type != JTokenType.Null)
                        {
                            LCountry = (string)LCountryObject["name"];
                        }
                    }

                    // The id's hyphens are removed for the link. For example, id "a1-b2" gives
                    // "...branch?unid=a1b2".
                    var LPopUpUri = mSettings.Url + "/tas/secure/contained/branch?unid=" + LIdentifier.Replace("-", "");

                    // For branches the display name stays empty and the branch name goes in the
                    // Organization column. The position of each value must match the field order
                    // in CreateDatasourceFields.
                    var LRow = new List<string>
                    {
                            LIdentifier, // Identifier
                            "", // DisplayName, name or fullname. Will be set if empty.
                            LPhoneNumber, // PhoneNumber 1
                            "", // PhoneLabel 1
                            "Organization", // Type 1: Person, Organization, Lead, Deal
                            LPopUpUri ?? "", // PopUpUri 1
                            LDisplayName ?? "", // Organization
                            LEmail ?? "", // Email 1
                            LAddress ?? "", // Address
                            LCity ?? "", // City
                            LCountry ?? "" // Country 1
                    };
                    // Every value is trimmed; the ?? "" defaults above keep the other values
                    // non-null for Trim.
                    aList.Add(LRow.Select(d => { return d.Trim(); }).ToArray());
                }
                mBranchIndex++;
            }
        }
        /// <summary>
        /// Requests one page of up to 100 persons starting at mPersonIndex and adds one Person row
        /// per distinct non-empty phone or mobile number.
        /// </summary>
        protected void AddDatasourceRowsPersons(List<string[]> aList)
        {
            var LRequest = (HttpWebRequest)WebRequest.Create(mBaseUrl + "tas/api/persons?start=" + mPersonIndex + "&page_size=100");
            LRequest.Accept = @"application/json";
            LRequest.ContentType = @"application/json";
            LRequest.Method = "GET";
            LRequest.Timeout = 60000;
            LRequest.Headers.Add(@"Authorization: TOKEN id=""" + mAuthorizationToken + @"""");
            using (var LResponse = (HttpWebResponse)LRequest.GetResponse())
            using (var LReader = new StreamReader(LResponse.GetResponseStream()))
            {
                string LResult = LReader.ReadToEnd();
                var LPersons = JArray.Parse(LResult);
                var LCount = LPersons.Count;
                // A full page means more may remain. If the total is exactly 100, the next request
                // returns an empty array, which then ends the persons.
                mPersonsDone = LCount < 100;
                foreach (JObject LPerson in LPersons)
                {
                    HashSet<string> LPhoneNumbers = new HashSet<string>();
                    LPhoneNumbers.Add((string)LPerson["phoneNumber"]);
                    LPhoneNumbers.Add((string)LPerson["mobileNumber"]);
                    var LIdentifier = (string)LPerson["id"];
                    var LDisplayName = (string)LPerson["dynamicName"];
                    var LOrganization = "";
                    var LOrganizationObject = LPerson["branch"];
                    if (LOrganizationObject != null && LOrganizationObject.Type != JTokenType.Null)
                    {
                        LOrganization = (string)LOrganizationObject["name"];
                    }
                    var LEmail = (string)LPerson["email"];
                    var LCity = (string)LPerson["city"];
                    var LPopUpUri = mSettings.Url + "/tas/secure/contained/person?unid=" + LIdentifier.Replace("-", "");
                    foreach (string LPhoneNumber in LPhoneNumbers)
                    {
                        if (!string.IsNullOrEmpty(LPhoneNumber))
                        {
                            var LRow = new List<string>
                            {
                                    LIdentifier, // Identifier
                                    LDisplayName ?? "", // DisplayName, name or fullname. Will be set if empty.
                                    LPhoneNumber, // PhoneNumber 1
                                    "", // PhoneLabel 1
                                    "Person", // Type 1: Person, Organization, Lead, Deal
                                    LPopUpUri ?? "", // PopUpUri 1
                                    LOrganization ?? "", // Organization
                                    LEmail ?? "", // Email 1
                                    "", // Address
                                    LCity ?? "", // City
                                    "" // Country 1
                            };
                            aList.Add(LRow.Select(d => { return d.Trim(); }).ToArray());
                        }
                    }
                }
                // Advance by the page's size, so the next request starts right after this page.
                mPersonIndex += LCount;
            }
        }
        /// <summary>
        /// Declares the eleven columns in exactly the order both row builders fill their arrays.
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            AddDatasourceField(new TDatasourceField { Identifier = "Identifier", FieldLabel = "Identifier", FieldType = TDatasourceFieldTypeEnum.String, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "DisplayName", FieldLabel = "DisplayName", FieldType = TDatasourceFieldTypeEnum.DisplayName, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "PhoneNumber", FieldLabel = "PhoneNumber", FieldType = TDatasourceFieldTypeEnum.PhoneNumber, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "PhoneLabel", FieldLabel = "PhoneLabel", FieldType = TDatasourceFieldTypeEnum.String, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "Type", FieldLabel = "Type", FieldType = TDatasourceFieldTypeEnum.String, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = TDatasourceFieldTypeEnum.PopUpUri, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "Organization", FieldLabel = "Organization", FieldType = TDatasourceFieldTypeEnum.Organization, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "Email", FieldLabel = "Email", FieldType = TDatasourceFieldTypeEnum.Email, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "Address", FieldLabel = "Address", FieldType = TDatasourceFieldTypeEnum.Address, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "City", FieldLabel = "City", FieldType = TDatasourceFieldTypeEnum.City, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "Country", FieldLabel = "Country", FieldType = TDatasourceFieldTypeEnum.Country, Disabled = false });
        }
        /// <summary>
        /// One unpaged request for all branches; only the ids are kept here, and the details come
        /// later, one request per branch.
        /// </summary>
        protected void InitializeBranches()
        {
            var LRequest = (HttpWebRequest)WebRequest.Create(mBaseUrl + "tas/api/branches");
            LRequest.Accept = @"application/json";
            LRequest.ContentType = @"application/json";
            LRequest.Method = "GET";
            LRequest.Timeout = 60000;
            LRequest.Headers.Add(@"Authorization: TOKEN id=""" + mAuthorizationToken + @"""");
            using (var LResponse = (HttpWebResponse)LRequest.GetResponse())
            using (var LReader = new StreamReader(LResponse.GetResponseStream()))
            {
                string LResult = LReader.ReadToEnd();
                var LBranches = JArray.Parse(LResult);
                foreach (JObject LBranch in LBranches)
                {
                    mBranches.Add((string)LBranch["id"]);
                }
            }
        }
        /// <summary>
        /// Order matters: validate settings, normalize the base URL, log in for the token, and only
        /// then list branches, since that request needs the token.
        /// </summary>
        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);
            mSettings = JsonConvert.DeserializeObject<TTOPDeskDatasourceSettings>(aJsonDatasourceSettings);
            if (mSettings == null)
            {
                throw new ArgumentException("Invalid TOPDesk settings.");
            }
            if (string.IsNullOrEmpty(mSettings.Url))
            {
                throw new ArgumentNullException("Url");
            }
            if (string.IsNullOrEmpty(mSettings.UserName))
            {
                throw new ArgumentNullException("UserName");
            }
            if (string.IsNullOrEmpty(mSettings.Password))
            {
                throw new ArgumentNullException("Password");
            }
            mBaseUrl = mSettings.Url;
            if (!mBaseUrl.EndsWith("/"))
            {
                mBaseUrl += "/";
            }
            Login();
            if (string.IsNullOrEmpty(mAuthorizationToken))
            {
                throw new Exception("Unable to retrieve authorizationtoken");
            }
            InitializeBranches();
        }
        /// <summary>
        /// With redirects disabled, a 302 Found response counts as a failed login. Otherwise the
        /// whole response body becomes the token. Every failure is logged and rethrown as one
        /// generic exception.
        /// </summary>
        protected void Login()
        {
            var LRequest = (HttpWebRequest)WebRequest.Create(mBaseUrl + "tas/api/login/operator");
            LRequest.Accept = @"application/json";
            LRequest.ContentType = @"application/json";
            LRequest.Method = "GET";
            LRequest.Timeout = 60000;
            LRequest.AllowAutoRedirect = false; // Yes, we want to capture the redirecturl that contains the badlogin indication
            // Basic credentials are "user:password" encoded as ISO-8859-1 bytes and then Base64.
            String encoded = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(mSettings.UserName + ":" + mSettings.Password));
            LRequest.Headers.Add("Authorization", "Basic " + encoded);
            try
            {
                var LResponse = (HttpWebResponse)LRequest.GetResponse();
                if (LResponse.StatusCode == HttpStatusCode.Found)
                {
                    // Thrown inside the try, so the catch below logs it and replaces it like any
                    // other failure.
                    throw new Exception("Unable to log in");
                }
                using (var LReader = new StreamReader(LResponse.GetResponseStream()))
                {
                    // The body is stored without parsing or trimming and later quoted into each
                    // request's Authorization header.
                    mAuthorizationToken = LReader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Error, "Unable to retrieve authorizationtoken. Error=" + ex.Message);
                // The underlying message appears only in the log; callers see this fixed text.
                throw new Exception("Unable to retrieve authorizationtoken. Please check your settings.");
            }
        }
    }
}
