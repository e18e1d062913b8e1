/*
 * Imports the rows of a DataTable as new items in a SharePoint list through the client object
 * model, mapping source columns to list fields. Connect builds two client contexts on the
 * destination web and a proxy for the taxonomy web service, then loads the list, its root folder
 * and its fields; DataRow_Process depends on that state and must run after it. For each row it
 * resolves the content type and target subfolder, creating missing folders, and adds a pending
 * item on the main context. It then fills each mapped field through an overload chosen by the
 * mapping's runtime type, saves the item in one query and pauses. Field, term and user lookups run
 * on the second context, and managed metadata terms are found or created through the web service
 * or the taxonomy client API.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Web.Services.Protocols;
using System.Xml.Linq;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using SPImportHelper.Helper;
using SPImportHelper.Logging;
using SPImportHelperInternal;
using System.Threading;
using System.Data;
using SPImportHelper.termsservice;
using SPImportHelper.Settings;

namespace SPImportHelper.Import
{
    public partial class SharePointDestination
    {
        #region Variables
        protected ListItemCreationInformation _ListItemCreationInformation;
        protected DestinationSharePointSettings _DestinationSharePointSettings;
        /// <summary>
        /// Main context: it carries folder creation and the new list item, whose changes stay
        /// queued until DataRow_Update executes them.
        /// </summary>
        protected ClientContext _ClientContext;
        protected Web _RootWeb;
        /// <summary>
        /// Second context on the same web. Field, term and user lookups execute here, so they can
        /// make round trips while the new item is still unsent on _ClientContext.
        /// </summary>
        protected ClientContext _ClientContextUtility;
        protected Taxonomywebservice _Taxonomywebservice;
        protected MsOnlineClaimsHelper _MsOnlineClaimsHelper;
        protected List _List;
        protected Folder _RootFolder;
        /// <summary>
        /// Folder that new items are added to. It starts as _RootFolder and is replaced per row by
        /// SetDestinationFolder, so consecutive rows for the same subfolder reuse it without a
        /// server call.
        /// </summary>
        protected Folder _DestinationFolder;
        protected List _ListUtility;
        /// <summary>
        /// Item being built for the current row; it is replaced by each DataRow_Add call.
        /// </summary>
        internal ListItem _ListItem;
        /// <summary>
        /// Fields of the list as loaded through the utility context; SetListItemField resolves each
        /// mapping's destination field here.
        /// </summary>
        protected FieldCollection _FieldCollectionUtility;
        protected FieldCollection _FieldCollection;
        protected ContentType _ContentType;
        protected CookieContainer _CookieContainer;
        
        #endregion

        #region Constructor
        /// <summary>
        /// Only stores the settings; no connection is made until Connect is called.
        /// </summary>
        public SharePointDestination(DestinationSharePointSettings DestinationSharePointSettings)
        {
            _DestinationSharePointSettings = DestinationSharePointSettings;
        }
        #endregion

        #region Initialize Methods
        /// <summary>
        /// GetContext must come first, because SetList queries through both contexts that it
        /// creates.
        /// </summary>
        public virtual void Connect()
        {
            GetContext();
            SetList();
        }

        /// <summary>
        /// Both contexts receive the same authentication settings. The taxonomy web service proxy
        /// gets its credentials separately, through the SetCredentials_ method that matches the
        /// authentication type.
        /// </summary>
        protected virtual void GetContext()
        {
            _ClientContext = new ClientContext(_DestinationSharePointSettings.DestinationListSettings.DestinationWebUrlAbsolute);
            _ClientContextUtility = new ClientContext(_DestinationSharePointSettings.DestinationListSettings.DestinationWebUrlAbsolute);

            _ClientContext.AuthenticationSettings(_DestinationSharePointSettings.AuthenticationSettings);
            _ClientContextUtility.AuthenticationSettings(_DestinationSharePointSettings.AuthenticationSettings);

            _Taxonomywebservice = new Taxonomywebservice();
            // The service endpoint is built from the destination web URL, so term set calls go to
            // that web's taxonomy client service.
            _Taxonomywebservice.Url = _DestinationSharePointSettings.DestinationListSettings.DestinationWebUrlAbsolute + "/_vti_bin/taxonomyclientservice.asmx";

            if (_DestinationSharePointSettings.AuthenticationSettings.AuthenticationType == SPImportHelper.Settings.AuthenticationType.Current)
                SetCredentials_Current();

            if (_DestinationSharePointSettings.AuthenticationSettings.AuthenticationType == SPImportHelper.Settings.AuthenticationType.Specified)
                SetCredentials_Specified();

            if (_DestinationSharePointSettings.AuthenticationSettings.AuthenticationType == SPImportHelper.Settings.AuthenticationType.Forms)
                SetCredentials_Forms();

            if (_DestinationSharePointSettings.AuthenticationSettings.AuthenticationType == SPImportHelper.Settings.AuthenticationType.Office365)
                SetCredentials_Office365();

            // Loading the root web is the first round trip, so a wrong URL or rejected credentials
            // fail here, inside Connect.
            _RootWeb = _ClientContext.Site.RootWeb;
            _ClientContext.Load(_RootWeb);
            _ClientContext.ExecuteQueryDefaultRetry();
        }

        protected virtual void SetCredentials_Current()
        {
            _Taxonomywebservice.UseDefaultCredentials = true;
        }
        protected virtual void SetCredentials_Specified()
        {
            _Taxonomywebservice.Credentials = new NetworkCredential(_DestinationSharePointSettings.AuthenticationSettings.username, _DestinationSharePointSettings.AuthenticationSettings.password, _DestinationSharePointSettings.AuthenticationSettings.domain);
        }
        /// <summary>
        /// Forms authentication gives the web service proxy no credentials or cookies.
        /// </summary>
        protected virtual void SetCredentials_Forms()
        {
        }
        /// <summary>
        /// Signs in with the Office 365 user, takes the resulting authentication cookie for the web
        /// URL, and hands it to the web service proxy through a new cookie container.
        /// </summary>
        protected virtual void SetCredentials_Office365()
        {
            SharePointOnlineCredentials credentials = new SharePointOnlineCredentials(_DestinationSharePointSettings.AuthenticationSettings.username, _DestinationSharePointSettings.AuthenticationSettings.securepassword);
            Uri sharepointUrl = new Uri(_DestinationSharePointSettings.DestinationListSettings.DestinationWebUrlAbsolute);
            string authCookie = credentials.GetAuthenticationCookie(sharepointUrl);
            
            CookieContainer webServiceCookieContainer = new CookieContainer();
            webServiceCookieContainer.SetCookies(sharepointUrl, authCookie);
            _Taxonomywebservice.CookieContainer = webServiceCookieContainer;

        }

        /// <summary>
        /// Runs separate queries on each context: the list and root folder load first, then the
        /// list's fields. _DestinationFolder is reset to the root folder, so rows without a
        /// subfolder land there.
        /// </summary>
        protected virtual void SetList()
        {
            _List = _ClientContext.Web.Lists.GetByTitle(_DestinationSharePointSettings.DestinationListSettings.DestinationListName);
            _RootFolder = _ClientContext.Web.GetFolderByServerRelativeUrl(_DestinationSharePointSettings.DestinationListSettings.DestinationFolderUrlRelative);
            _DestinationFolder = _RootFolder;
            _ClientContext.Load(_List);
            _ClientContext.Load(_RootFolder);
            _ClientContext.ExecuteQueryDefaultRetry();

            _ClientContext.Load(_List, lqlist => lqlist.Fields);
            _FieldCollection = _List.Fields;
            _ClientContext.Load(_FieldCollection);
            _ClientContext.ExecuteQueryDefaultRetry();

            // The same list is loaded again on the utility context, because client objects from
            // one context cannot be used in queries on the other.
            _ListUtility = _ClientContextUtility.Web.Lists.GetByTitle(_DestinationSharePointSettings.DestinationListSettings.DestinationListName);
            _ClientContextUtility.Load(_ListUtility);
            _ClientContextUtility.ExecuteQueryDefaultRetry();

            _ClientContextUtility.Load(_ListUtility, lqlist => lqlist.Fields);
            _FieldCollectionUtility = _ListUtility.Fields;
            _ClientContextUtility.Load(_FieldCollectionUtility);
            _ClientContextUtility.ExecuteQueryDefaultRetry();
        } 
        #endregion

        #region Datarow
        /// <summary>
        /// The order matters: Init picks the folder that Add uses for FolderUrl, content type and
        /// metadata are written to the pending item, and only Update sends everything in one query.
        /// A throw from any step other than a single field mapping stops this row.
        /// </summary>
        public virtual void DataRow_Process(DataRow datarow)
        {
            DataRow_Init(datarow);

            DataRow_Add(datarow);

            DataRow_SetContentType(datarow);

            DataRow_SetMetaData(datarow);

            DataRow_Update(datarow);

            DataRow_Final(datarow);
        }


        /// <summary>
        /// GetContentType sets _ContentType for the row; if it stays null, DataRow_SetContentType
        /// leaves the item's content type unset.
        /// </summary>
        protected virtual void DataRow_Init(DataRow datarow)
        {
            GetContentType(datarow);

            SetDestinationFolder(datarow);
        }
        /// <summary>
        /// AddItem only queues the new item on _ClientContext; nothing reaches the server until
        /// DataRow_Update.
        /// </summary>
        protected virtual void DataRow_Add(DataRow datarow)
        {
            _ListItemCreationInformation = new ListItemCreationInformation();
            _ListItemCreationInformation.FolderUrl = _DestinationFolder.ServerRelativeUrl;
            _ListItem = _List.AddItem(_ListItemCreationInformation);
        }
        protected virtual void DataRow_SetContentType(DataRow datarow)
        {
            if (_ContentType != null)
                _ListItem["ContentTypeId"] = _ContentType.Id.ToString();
        }
        /// <summary>
        /// Each mapping is applied on its own, so a failing mapping is logged and skipped while the
        /// rest still apply and the item is still saved.
        /// </summary>
        protected virtual void DataRow_SetMetaData(DataRow datarow)
        {
            foreach (ImportMapping importmapping in _DestinationSharePointSettings.DestinationItemSettings.ImportMappings)
            {
                try
                {
                    SetListItemField(importmapping, datarow);
                }
                catch (Exception ex)
                {
                    ImportLogging.LogExceptionAsInformation(ex);
                    // A SourceColumn that is not a column of the row is logged with an empty value.
                    ImportLogging.LogInformationMessage(string.Format("Source Column - {0} : Destintation Field - {1} : Source Value : {2}", importmapping.SourceColumn, importmapping.DestinationField, datarow.Table.Columns.Contains(importmapping.SourceColumn) ? datarow[importmapping.SourceColumn].ToString() : string.Empty));
                }
            }
        }
        /// <summary>
        /// The single query that creates the item with its content type and all mapped field
        /// values.
        /// </summary>
        protected virtual void DataRow_Update(DataRow datarow)
        {
            _ListItem.Update();
            _ClientContext.ExecuteQueryDefaultRetry();
        }
        protected virtual void DataRow_Final(DataRow datarow)
        {
            // Pauses for PerItemImportThrottle after every row, to space out the item writes.
            Thread.Sleep(_DestinationSharePointSettings.DestinationExecutionSettings.PerItemImportThrottle);
        }

        #endregion

        #region Helper
        /// <summary>
        /// The destination field is looked up by internal name or title and loaded with its own
        /// round trip, for every mapping of every row. The if chain tests each mapping subclass in
        /// turn; a mapping whose type matches none of them sets nothing.
        /// </summary>
        protected virtual void SetListItemField(object importmapping, DataRow datarow)
        {
            ImportMapping baseclass = importmapping as ImportMapping;
            Field destinationfield = _FieldCollectionUtility.GetByInternalNameOrTitle(baseclass.DestinationField);
            _ClientContextUtility.Load(destinationfield);
            _ClientContextUtility.ExecuteQueryDefaultRetry();

            if (importmapping is ImportMapping_String)
                SetListItemField(importmapping as ImportMapping_String, datarow, destinationfield);

            if (importmapping is ImportMapping_DateTimeFromString)
                SetListItemField(importmapping as ImportMapping_DateTimeFromString, datarow, destinationfield);

            if (importmapping is ImportMapping_ManagedMetaDataAutoAdd)
                SetListItemField(importmapping as ImportMapping_ManagedMetaDataAutoAdd, datarow, destinationfield);

            if (importmapping is ImportMapping_ManagedMetaDataCSOM)
                SetListItemField(importmapping as ImportMapping_ManagedMetaDataCSOM, datarow, destinationfield);

            if (importmapping is ImportMapping_Native)
                SetListItemField(importmapping as ImportMapping_Native, datarow, destinationfield);

            if (importmapping is ImportMapping_Lookup)
                SetListItemField(importmapping as ImportMapping_Lookup, datarow, destinationfield);

            if (importmapping is ImportMapping_User)
                SetListItemField(importmapping as ImportMapping_User, datarow, destinationfield);

            if (importmapping is ImportMapping_ManagedMetaDataAutoAddCSOM)
                SetListItemField(importmapping as ImportMapping_ManagedMetaDataAutoAddCSOM, datarow, destinationfield);
        }

        protected virtual void SetListItemField(ImportMapping_String importmapping, DataRow datarow, Field destinationfield)
        {
            // The source value is stored as its string form; a DBNull source becomes an empty
            // string.
            _ListItem[destinationfield.InternalName] = datarow[importmapping.SourceColumn].ToString();
        }
        protected virtual void SetListItemField(ImportMapping_DateTimeFromString importmapping, DataRow datarow, Field destinationfield)
        {
            // The mapping's Culture names the culture used for parsing. ParseExact throws if the
            // value does not match ConversionMask exactly; for a mask of "dd.MM.yyyy" the value
            // must have two-digit day and month and a four-digit year separated by dots. The
            // thrown exception is logged by DataRow_SetMetaData.
            IFormatProvider culture = new CultureInfo(importmapping.Culture, true);
            string value = datarow[importmapping.SourceColumn].ToString();
            _ListItem[destinationfield.InternalName] = DateTime.ParseExact(value, importmapping.ConversionMask, culture);
        }
        protected virtual void SetListItemField(ImportMapping_ManagedMetaDataAutoAdd importmapping, DataRow datarow, Field destinationfield)
        {
            // The trimmed source value is the term text; multi-value fields take a
            // semicolon-separated list, and a backslash separates levels of a term path.
            string term = datarow[importmapping.SourceColumn].ToString().Trim();
            string tField = string.Empty;

            TermInfo termInfo;

            if (destinationfield.TypeAsString == "TaxonomyFieldTypeMulti")
                termInfo = GetMultiTermInfoAutoAdd(_ClientContextUtility, _ClientContextUtility.Url, destinationfield, _FieldCollectionUtility, term, ref tField, _ListItem);
            else
                termInfo = GetTermInfoAutoAdd(_ClientContextUtility, _ClientContextUtility.Url, destinationfield, _FieldCollectionUtility, term, ref tField, _ListItem);

            //Set Field Value
            _ListItem[termInfo.hiddenTextFieldInternalName] = termInfo.termHTVal;
            // The hidden text field gets termHTVal and the taxonomy field gets itemValue. If the
            // term is not found even after it is added, termInfo is null and the exception is
            // logged by DataRow_SetMetaData.
            _ListItem[destinationfield.InternalName] = termInfo.itemValue;
            
        }
        protected virtual void SetListItemField(ImportMapping_ManagedMetaDataCSOM importmapping, DataRow datarow, Field destinationfield)
        {
            string term = datarow[importmapping.SourceColumn].ToString().Trim();
            // Splits the value at semicolons. An empty value still yields one empty entry, which
            // GetTermId looks up like any other label.
            string[] terms = term.Split(';');
            // Casts the field to TaxonomyField and loads it, so TermSetId and AllowMultipleValues
            // can be read.
            TaxonomyField taxfield = _ClientContextUtility.CastTo<TaxonomyField>(destinationfield);
            _ClientContextUtility.Load(taxfield);
            _ClientContextUtility.ExecuteQueryDefaultRetry();
            string valueCollection = string.Empty;
            string termId;
            Guid guid;
            TaxonomyFieldValue taxonomyfield;


            foreach (string t in terms)
            {
                termId = GetTermId(t, taxfield.TermSetId, _ClientContextUtility);

                // A term that has no match returns an empty id, fails TryParse, and is skipped
                // without an error.
                if (Guid.TryParse(termId, out guid))
                {
                    if (taxfield.AllowMultipleValues)
                    {

                        // Builds the multi-value string. For "A;B" with ids g1 and g2 it becomes
                        // "-1;#A|g1;#-1;#B|g2"; the item field is rewritten after each term, so it
                        // ends with every term that matched.
                        if (valueCollection.Length == 0)
                            valueCollection += "-1;#" + t + "|" + termId;
                        else
                            valueCollection += ";#-1;#" + t + "|" + termId;

                        _ListItem[destinationfield.InternalName] = valueCollection;

                    }
                    else
                    {
                        // For a single-value field each matching term replaces the previous value,
                        // so the last match in the list wins. WssId -1 is the same -1 that the
                        // multi-value string uses.
                        taxonomyfield = new TaxonomyFieldValue();
                        taxonomyfield.Label = t;
                        taxonomyfield.TermGuid = termId;
                        taxonomyfield.WssId = -1;
                        _ListItem[destinationfield.InternalName] = taxonomyfield;
                    }
                }
            }
        }
        /// <summary>
        /// Treats the whole trimmed value as one label. When the term set has no term with that
        /// label, the field is left unset.
        /// </summary>
        protected virtual void SetListItemField(ImportMapping_ManagedMetaDataAutoAddCSOM importmapping, DataRow datarow, Field destinationfield)
        {
            string term = datarow[importmapping.SourceColumn].ToString().Trim();
            TaxonomyField taxfield = _ClientContextUtility.CastTo<TaxonomyField>(destinationfield);
            _ClientContextUtility.Load(taxfield);
            _ClientContextUtility.ExecuteQueryDefaultRetry();

            string termId = GetTermId(term, taxfield.TermSetId, _ClientContextUtility);
            Guid guid;

            if (Guid.TryParse(termId, out guid))
            {
                TaxonomyFieldValue taxonomyfield = new TaxonomyFieldValue();
                taxonomyfield.Label = term;
                taxonomyfield.TermGuid = termId;
                taxonomyfield.WssId = -1;
                // SetFieldValueByValue writes the value through the taxonomy field itself rather
                // than by indexing the item.
                taxfield.SetFieldValueByValue(_ListItem, taxonomyfield);
            }
        }

        protected virtual void SetListItemField(ImportMapping_Native importmapping, DataRow datarow, Field destinationfield)
        {
            // Passes the raw cell object through unchanged, so its runtime type must be one the
            // field accepts.
            _ListItem[destinationfield.InternalName] = datarow[importmapping.SourceColumn];
        }

        protected virtual void SetListItemField(ImportMapping_Lookup importmapping, DataRow datarow, Field destinationfield)
        {
            FieldLookupValue lookupValue = new FieldLookupValue();
            int idfield = MetaDataHelper.GetIDfor_Lookup(_ClientContextUtility, importmapping, datarow[importmapping.SourceColumn].ToString());

            // The id is set only when the helper returns a positive id; otherwise the field keeps
            // no value for this row.
            if (idfield > 0)
            {
                lookupValue.LookupId = idfield;
                _ListItem[destinationfield.InternalName] = lookupValue;
            }
        }

        protected virtual void SetListItemField(ImportMapping_User importmapping, DataRow datarow, Field destinationfield)
        {
            // EnsureUser resolves the source text as a user on the utility context's web. Its
            // round trip runs before the user id is put into the lookup value.
            User value = _ClientContextUtility.Web.EnsureUser(datarow[importmapping.SourceColumn].ToString());
            _ClientContextUtility.Load(value);
            _ClientContextUtility.ExecuteQueryDefaultRetry();
            FieldUserValue userValue = new FieldUserValue();
            userValue.LookupId = value.Id;
            _ListItem[destinationfield.InternalName] = userValue;
        }
        #endregion

        #region Folders
        /// <summary>
        /// A missing column, or a null or DBNull cell, fails the checks because DBNull converts to
        /// an empty string, and the row goes to the root folder.
        /// </summary>
        private void SetDestinationFolder(DataRow datarow)
        {
            if (datarow.Table.Columns.Contains(_DestinationSharePointSettings.SourceColumns.DestinationSubFolder) &&
                datarow[_DestinationSharePointSettings.SourceColumns.DestinationSubFolder] != null &&
                datarow[_DestinationSharePointSettings.SourceColumns.DestinationSubFolder].ToString() != string.Empty)
            {
                string destinationfolderserverrelativeurl = string.Format("{0}/{1}", _RootFolder.ServerRelativeUrl, UrlHelper.GetStringAsSubDirectory(datarow[_DestinationSharePointSettings.SourceColumns.DestinationSubFolder].ToString()));

                // If the row targets the folder already in use, the method returns before any
                // round trip. The comparison ignores case.
                if (destinationfolderserverrelativeurl.Equals(_DestinationFolder.ServerRelativeUrl, StringComparison.InvariantCultureIgnoreCase))
                    return;

                // Every folder level on the path is created first, so the
                // GetFolderByServerRelativeUrl that follows can load the target.
                EnsureFolders(UrlHelper.GetStringAsSubDirectory(datarow[_DestinationSharePointSettings.SourceColumns.DestinationSubFolder].ToString()));
                _DestinationFolder = _ClientContext.Web.GetFolderByServerRelativeUrl(destinationfolderserverrelativeurl);
                _ClientContext.Load(_DestinationFolder);
                _ClientContext.ExecuteQueryDefaultRetry();
            }
            else
                _DestinationFolder = _RootFolder;
        }
        /// <summary>
        /// Walks the path one level at a time from the root folder. RemoveEmptyEntries drops empty
        /// segments, so "A//B/" ensures only A and then B under it.
        /// </summary>
        private void EnsureFolders(string DestinationSubFolders)
        {
            char[] delimiterChars = { '/' };
            string[] subFolders = DestinationSubFolders.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);
            // Each pass ensures subFolder under currentLevel, then moves currentLevel down into it
            // for the next segment.
            string currentLevel = _RootFolder.ServerRelativeUrl;

            foreach (string subFolder in subFolders)
            {
                EnsureFolder(currentLevel, subFolder);
                currentLevel = UrlHelper.EnsureTrailingSlash(currentLevel) + subFolder;
            }
        }
        /// <summary>
        /// Loads the parent's child folders and its name in one query, then creates the child only
        /// if no existing name matches.
        /// </summary>
        private void EnsureFolder(string strCurrentFolderLevel, string strFolderName)
        {
            Folder currentFolderLevel = _ClientContext.Web.GetFolderByServerRelativeUrl(strCurrentFolderLevel);
            _ClientContext.Load(currentFolderLevel, f => f.Folders, f => f.Name);
            _ClientContext.ExecuteQueryDefaultRetry();

            var relevantFolder = currentFolderLevel.Folders.ToList();

            // The name check ignores case, as the server does when it compares folder names.
            if (!relevantFolder.Any(f => f.Name.Equals(strFolderName, StringComparison.InvariantCultureIgnoreCase)))
            {
                /*  Any Pending Request must be resolved before a folder under it can be created   */
                if (_ClientContext.HasPendingRequest)
                {
                    // Sends anything still queued on the main context before the folder is added,
                    // so it is not created in the same batch as earlier requests.
                    _ClientContext.ExecuteQueryDefaultRetry();
                }

                // A folder is made as a list item of type Folder: FolderUrl is the parent's URL
                // and LeafName is the new name. Title is set to the same name.
                ListItemCreationInformation parameters = new ListItemCreationInformation();
                parameters.UnderlyingObjectType = FileSystemObjectType.Folder;
                parameters.FolderUrl = strCurrentFolderLevel;
                parameters.LeafName = strFolderName;
                ListItem folder = _List.AddItem(parameters);
                folder["Title"] = strFolderName;
                folder.Update();
                _ClientContext.ExecuteQueryDefaultRetry();
            }
        }
        #endregion

        #region Managed Meta Data
        /// <summary>
        /// Finds terms in the field's term set, in the default site collection term store, whose
        /// label matches the given text. All objects are loaded in one query; the id of the first
        /// match is returned, or an empty string when there is none.
        /// </summary>
        protected virtual string GetTermId(string term, Guid termSetId, ClientContext clientContext)
        {
            string termId = string.Empty;
            TaxonomySession session = TaxonomySession.GetTaxonomySession(clientContext);
            TermStore termStore = session.GetDefaultSiteCollectionTermStore();
            TermSet termSet = termStore.GetTermSet(termSetId);
            var label = new LabelMatchInformation(clientContext)
            {
                TrimUnavailable = true,
                TermLabel = term
            };
            var terms = termSet.GetTerms(label);
            clientContext.Load(session);
            clientContext.Load(termStore);
            clientContext.Load(termSet);
            clientContext.Load(terms);
            clientContext.ExecuteQueryDefaultRetry();
            if (terms != null && terms.Count() > 0)
                termId = terms.First().Id.ToString();
            return termId;
        }
        /// <summary>
        /// Runs the auto-add lookup once per semicolon-separated term, using the utility context
        /// and field collection held by the class. For "Red;Blue" with ids g1 and g2 the pieces
        /// build "-1;#Red|g1;#-1;#Blue|g2;#" and "Red|g1;Blue|g2;".
        /// </summary>
        protected virtual TermInfo GetMultiTermInfoAutoAdd(ClientContext clientcontext, string siteUrl, Microsoft.SharePoint.Client.Field field, FieldCollection fieldcollection, string term, ref string textField, ListItem listitem)
        {
            TermInfo NewInfo = new TermInfo();
            string multiTermValue = term.Trim();
            string[] multiTerms = multiTermValue.Split(';');
            foreach (string t in multiTerms)
            {
                var termInfo = GetTermInfoAutoAdd(_ClientContextUtility, _ClientContextUtility.Url, field, _FieldCollectionUtility, t, ref textField, _ListItem);
                NewInfo.termHTVal += String.Format("-1;#{0}|{1};#", t, termInfo.termid);
                NewInfo.itemValue += String.Format("{0}|{1};", t, termInfo.termid);
                NewInfo.hiddenTextFieldInternalName = termInfo.hiddenTextFieldInternalName;
            }
            // Removes the trailing separator that the loop leaves behind, giving
            // "-1;#Red|g1;#-1;#Blue|g2" and "Red|g1;Blue|g2". The hidden field name comes from the
            // last term.
            NewInfo.termHTVal = NewInfo.termHTVal.TrimEnd(' ');
            NewInfo.termHTVal = NewInfo.termHTVal.TrimEnd('#');
            NewInfo.termHTVal = NewInfo.termHTVal.TrimEnd(';');

            NewInfo.itemValue = NewInfo.itemValue.ToString().TrimEnd(' ');
            NewInfo.itemValue = NewInfo.itemValue.ToString().TrimEnd('#');
            NewInfo.itemValue = NewInfo.itemValue.ToString().TrimEnd(';');

            return NewInfo;
        }
        /// <summary>
        /// Splits the term at backslashes and handles each level in order. A level that is not
        /// found is added under the id of the level before it, then looked up again. For
        /// "Parent\Child", Child is added under Parent's id, and the last level's info is returned.
        /// </summary>
        protected virtual TermInfo GetTermInfoAutoAdd(ClientContext clientcontext, string siteUrl, Microsoft.SharePoint.Client.Field field, FieldCollection fieldcollection, string term, ref string textField, ListItem listitem)
        {
            TermInfo termInfo = new TermInfo();
            string parentId = string.Empty;

            string[] levels = term.Split('\\');
            foreach (string level in levels)
            {
                termInfo = GetTermInfo(clientcontext, siteUrl, field, fieldcollection, level, ref textField, listitem, parentId);
                if (termInfo == null)
                {
                    AddNewTerm(siteUrl, field, level, parentId);
                    termInfo = GetTermInfo(clientcontext, siteUrl, field, fieldcollection, level, ref textField, listitem, parentId);
                }
                parentId = termInfo.termid;
            }

            return termInfo;
        }
        /// <summary>
        /// Returns null when the label is not in the term set, which signals GetTermInfoAutoAdd to
        /// add it. Otherwise both values become "-1;#label|termId".
        /// </summary>
        protected virtual TermInfo GetTermInfo(ClientContext context, string siteUrl, Field field, FieldCollection fields, string term, ref string textField, ListItem item, string parentId)
        {
            TermInfo termInfo = new TermInfo();

            string id = string.Empty;

            // id receives the field's TextField property, which is then read as the GUID of the
            // hidden text field whose internal name is loaded.
            var termId = _GetTermInfo(siteUrl, field, term, ref id);
            if (!String.IsNullOrEmpty(termId))
            {
                string value = "-1;#" + term + "|" + termId;

                Microsoft.SharePoint.Client.Field lqhiddenTextField = fields.GetById(new Guid(id));
                context.Load(lqhiddenTextField, f => f.InternalName);

                // Allows this query up to 100000 milliseconds.
                context.RequestTimeout = 100000;

                context.ExecuteQueryDefaultRetry();

                termInfo.hiddenTextFieldInternalName = lqhiddenTextField.InternalName;
                termInfo.itemValue = value;
                termInfo.termHTVal = value;
                termInfo.termid = termId;
                return termInfo;
            }
            else
                return null;

        }
        /// <summary>
        /// Reads SspId, TermSetId and TextField from the Property elements of the field's schema
        /// XML. textField is handed back to the caller through ref.
        /// </summary>
        protected virtual string _GetTermInfo(string siteUrl, Field field, string term, ref string textField)
        {
            string sspId = string.Empty;
            string termSetId = string.Empty;
            var schemaXml = XElement.Parse(field.SchemaXml);
            foreach (XElement property in schemaXml.Descendants("Property"))
            {
                var el = property.Element("Name");
                var val = property.Element("Value");
                if (el != null && val != null)
                {
                    switch (el.Value)
                    {
                        case "SspId":
                            sspId = val.Value;
                            break;
                        case "TermSetId":
                            termSetId = val.Value;
                            break;
                        case "TextField":
                            textField = val.Value;
                            break;
                    }
                } 
            }

            // Fetches the whole term set as XML from the web service on every call.
            string termset = GetTerms(siteUrl, sspId, termSetId);

            // Parse the TermSet XML
            XElement xmlData = XElement.Parse(termset);

            // Retrieve the TermSet containing Columns/MetaData terms
            var result = xmlData
                .Descendants("T")
                .Where(t => t.Descendants("TL").Attributes("a32").First().Value.ToUpper() == term.ToUpper()).Select(t => t.Attribute("a9"));

            if (result != null && result.Count() > 0)
                return result.First().Value;
            else
                return string.Empty;
        } 
        /// <summary>
        /// Each argument is wrapped by WrapXml; the current UI culture's LCID picks the language,
        /// and the current UTC tick count is passed as one of the wrapped values.
        /// </summary>
        protected virtual string GetTerms(string siteUrl, string sspId, string termSetId)
        {
            string timeStamp;

            string termxml = _Taxonomywebservice.GetTermSets(WrapXml(sspId), WrapXml(termSetId), CultureInfo.CurrentUICulture.LCID, WrapXml(DateTime.Now.ToUniversalTime().Ticks.ToString()), WrapXml("0"), out timeStamp);
                

            return termxml;
        }
        /// <summary>
        /// Reads SspId and TermSetId from the field schema, as _GetTermInfo does. new Guid throws
        /// FormatException if either one is absent and so left empty.
        /// </summary>
        protected virtual string AddNewTerm(string siteUrl, Field field, string term, string parentId)
        {
            string sspId = string.Empty;
            string termSetId = string.Empty;
            string textField = string.Empty;
            var schemaXml = XElement.Parse(field.SchemaXml);

            foreach (XElement property in schemaXml.Descendants("Property"))
            {
                var el = property.Element("Name");
                var val = property.Element("Value");
                if (el != null && val != null)
                {
                    switch (el.Value)
                    {
                        case "SspId":
                            sspId = val.Value;
                            break;
                        case "TermSetId":
                            termSetId = val.Value;
                            break;
                        case "TextField":
                            textField = val.Value;
                            break;
                    }
                }
            }

            Guid defaultSspId = new Guid(sspId);
            Guid termSetGuid = new Guid(termSetId);

            // The label is escaped so quotes, ampersands and angle brackets cannot break the XML.
            // An empty parentId becomes the empty GUID, which the first level of a path always
            // gets.
            var xmlEntry = string.Format(@"<newTerms><newTerm label=""{0}"" clientId=""{1}"" parentTermId=""{2}"" /></newTerms>", System.Security.SecurityElement.Escape(term), 0, (!string.IsNullOrEmpty(parentId)) ? parentId : Guid.Empty.ToString());

            // Asks the web service to add the term and returns its XML reply; GetTermInfoAutoAdd
            // ignores that reply and looks the term up again.
            var newTerm = _Taxonomywebservice.AddTerms(defaultSspId, termSetGuid, CultureInfo.CurrentCulture.LCID, xmlEntry);
            return newTerm;
        }
        /// <summary>
        /// Wraps a value as the service expects, e.g. "abc" becomes
        /// "&lt;is&gt;&lt;i&gt;abc&lt;/i&gt;&lt;/is&gt;".
        /// </summary>
        protected virtual string WrapXml(string value)
        {
            return string.Format("<is><i>{0}</i></is>", value);
        }
        #endregion
    }
}
