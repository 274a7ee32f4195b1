/*
 * Serves REST endpoints that turn query-string parameters into vault search conditions, run object
 * searches or folder and view listings, manage saved views, and stream results out as a CSV
 * download. ParseSearchConditions is the shared step: it reads each lower-cased query key through
 * the static operatorParser tree, which is built once in the static constructor with its lookup
 * dictionaries and the negation table, to pick an operator and a condition kind, then builds
 * conditions key by key. The search endpoints pass those conditions to PerformSearch or
 * SearchInPath, and AddView and UpdateView merge them with a view's own conditions through
 * getAllSearchConditions. ExportDataToFile either reruns SearchInPath, passing limits through
 * request headers, or takes object versions from the posted form; constructExportData then fetches
 * properties in batches and writes CSV rows straight to the response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using CyviRel.Web.Service.Structs;
using CyviRelAPI;
using System.Globalization;
using ParserTree;
using System.Text;
using CyviRel.Web.Resources;
using PRIVITOR.Utils;
using System.Web.Script.Serialization;
using ObjectVersion = CyviRel.Web.Service.Structs.ObjectVersion;
using ObjVer = CyviRel.Web.Service.Structs.ObjVer;
using View = CyviRel.Web.Service.Structs.View;
using FolderDef = CyviRel.Web.Service.Structs.FolderDef;
using FolderContentItems = CyviRel.Web.Service.Structs.FolderContentItems;
using ObjectVersionAndProperties = CyviRel.Web.Service.Structs.ObjectVersionAndProperties;
using ObjType = CyviRel.Web.Service.Structs.ObjType;

namespace PRIVITOR.RestHandlers
{
    /// <summary>
    /// Static state is built once and shared by every request, while instance methods read the
    /// request through HttpContext and reach the vault through LogicContext.
    /// </summary>
    public class SearchHandler : RestHandler
    {
        /// <summary>
        /// Kinds of condition a query key can name; the operator tree stores one of these under
        /// "search" and ParseSearchConditions switches on it.
        /// </summary>
        private enum ParamType
        {
            QuickSearch,
            Property,
            ValueList,
            TypedValue,
            ExportedSearch,
            ObjectType,
            Deleted,
            ObjectID
        }
        
        /// <summary>
        /// Fills the lookup dictionaries, then builds both parser trees and the negation table.
        /// Static field initializers run before this body wherever they sit in the class, so every
        /// dictionary used here, including negatedOperators further down, already exists. The trees
        /// keep references to these dictionaries, which are never changed after this point.
        /// </summary>
        static SearchHandler()
        {
            foreach (var kvp in Mappings.searchFrom)
            {
                searchFrom.Add(kvp.Key, kvp.Value);
            }
            foreach (var kvp in Mappings.matchWords)
            {
                matchWords.Add(kvp.Key, kvp.Value);
            }
            foreach (var kvp in Mappings.dataFunctions)
            {
                dataFunctions.Add(kvp.Key, kvp.Value);
            }
            // Each data type is keyed by the lower-case form of its mapping character, to match
            // the lower-cased query keys; index assignment means a later type with the same
            // lower-case character replaces an earlier one instead of throwing.
            foreach (MFDataType dt in Enum.GetValues(typeof(MFDataType)))
            {
                char dtc = DataTypeCharMapping.GetDataType(dt);
                propertyTypes[char.ToLower(dtc)] = dt;
            }
            // Single-letter keys for status conditions, used by the last branch of the operator
            // tree: 'o' object type, 'd' deleted, 'i' object ID.
            statusSearches['o'] = ParamType.ObjectType;
            statusSearches['d'] = ParamType.Deleted;
            statusSearches['i'] = ParamType.ObjectID;

            // Operator tree for a lower-cased query key. In its operator table a lone '<', '>' or
            // '*' gives LessThanOrEqual, GreaterThanOrEqual or Contains, and a doubled one gives
            // LessThan, GreaterThan or MatchesWildcardPattern. '^' gives StartsWith, and no
            // operator gives Equal; each '!' counted by the WhileNode adds one to "negated". The
            // second part sets "search" to a ParamType and, depending on the kind, sets "target"
            // and "words" for quick search, "type", "id" and "func" for properties, or "id" for
            // value lists.
            operatorParser = new Tree(
                new SequentialNode(
                    new ReverseNode(
                        new SequentialNode(
                            new MatchNode(
                                new CharNode('<',
                                    new CharNode('<', "condition", MFConditionType.MFConditionTypeLessThan),
                                    new ValueNode("condition", MFConditionType.MFConditionTypeLessThanOrEqual)),
                                new CharNode('>',
                                    new CharNode('>', "condition", MFConditionType.MFConditionTypeGreaterThan),
                                    new ValueNode("condition", MFConditionType.MFConditionTypeGreaterThanOrEqual)),
                                new CharNode('*',
                                    new CharNode('*', "condition", MFConditionType.MFConditionTypeMatchesWildcardPattern),
                                    new ValueNode("condition", MFConditionType.MFConditionTypeContains)),
                                new CharNode('^', "condition", MFConditionType.MFConditionTypeStartsWith),
                                new ValueNode("condition", MFConditionType.MFConditionTypeEqual)
                                ),
                            new WhileNode("negated", new CharNode('!'))
                            )
                        ),
                    new MatchNode(
                        new CharNode('q', "search", ParamType.QuickSearch,
                            new SequentialNode(
                                new DictionaryNode(searchFrom, "target", true),
                                new DictionaryNode(matchWords, "words", true),
                                new Leaf()
                                )
                            ),
                        new CharNode("exported", "search", ParamType.ExportedSearch),
                        new CharNode('p', "search", ParamType.Property,
                            new SequentialNode(
                                new DictionaryNode(propertyTypes, "type", true, false),
                                new IntegerNode("id"),
                                new CharNode('f',
                                   new DictionaryNode(dataFunctions, "func", true, true)
                                ),
                                new Leaf()
                                )
                            ),
                        new CharNode("vl", "search", ParamType.ValueList,
                            new SequentialNode(
                                new IntegerNode("id"),
                                new Leaf()
                                )
                            ),
                        new CharNode("tv", "search", ParamType.TypedValue,
                            new SequentialNode(
                                new Leaf()
                                )
                            ),
                        new DictionaryNode(statusSearches, "search", new Leaf())
                        )
                    )
                );

			// Used only in compatibility mode. The exact text "$0" sets "null" and leaves no
			// "value" entry, which ParseSearchConditions reads as an empty string. Other input
			// takes the builder branch that fills "value".
			valueParser = new Tree(
				new CharNode("$0", "null", true, new Leaf()),
                new SequentialNode(
                    new StringBuilderNode("value", ""),
                    new WhileNode(
                        new StringBuilderNode("value", 1)
                        )
                    )
                );

            // Pairs each operator with its negation; the loop below adds the reverse pairs so
            // lookups work both ways. Example: one '!' on GreaterThan gives LessThanOrEqual, and a
            // second '!' maps that back to GreaterThan. Every operator the tree can produce has an
            // entry.
            negatedOperators[MFConditionType.MFConditionTypeContains] = MFConditionType.MFConditionTypeNotContains;
            negatedOperators[MFConditionType.MFConditionTypeEqual] = MFConditionType.MFConditionTypeNotEqual;
            negatedOperators[MFConditionType.MFConditionTypeGreaterThan] = MFConditionType.MFConditionTypeLessThanOrEqual;
            negatedOperators[MFConditionType.MFConditionTypeLessThan] = MFConditionType.MFConditionTypeGreaterThanOrEqual;
            negatedOperators[MFConditionType.MFConditionTypeMatchesWildcardPattern] = MFConditionType.MFConditionTypeNotMatchesWildcardPattern;
            negatedOperators[MFConditionType.MFConditionTypeStartsWith] = MFConditionType.MFConditionTypeNotStartsWith;
            // The keys are copied into a list first because the loop writes to the same
            // dictionary, which would break a live enumeration of Keys.
            foreach (MFConditionType condition in new List<MFConditionType>(negatedOperators.Keys))
                negatedOperators[negatedOperators[condition]] = condition;
        }

        /// <summary>
        /// Character-keyed tables read by the DictionaryNodes of the operator tree; they are filled
        /// in the static constructor and only read afterwards.
        /// </summary>
        private static Dictionary<char, object> searchFrom = new Dictionary<char,object>();
        private static Dictionary<char, object> matchWords = new Dictionary<char, object>();
        private static Dictionary<char, object> propertyTypes = new Dictionary<char, object>();
        private static Dictionary<char, object> statusSearches = new Dictionary<char, object>();
        private static Dictionary<char, object> dataFunctions = new Dictionary<char, object>();

        /// <summary>
        /// Public and static; GetOperator parses with it as well as ParseSearchConditions.
        /// </summary>
        public static Tree operatorParser;
        private static Tree valueParser;

        [RestMethod("/objects")]
        public Results<ObjectVersion> Search()
        {
            // The limit defaults to 500; ParseSearchConditions skips the "limit" key, so it never
            // becomes a condition.
            int limit = Parser.ParseInteger(GetParameter("limit", "500"), "limit");
            // false marks a non-view search, so deleted objects are excluded unless a 'd' key says
            // otherwise.
            SearchConditions searchConditions = ParseSearchConditions(false);
            return PerformSearch(searchConditions, limit);
        }

        [RestMethod("/objects/(type)")]
        public Results<ObjectVersion> SearchWithinObjectType(string typeParam)
        {
            // The route segment is the numeric object type ID.
            int objectType = Parser.ParseInteger(typeParam, "objectType");
            int limit = Parser.ParseInteger(GetParameter("limit", "500"), "limit");
            SearchConditions searchConditions = ParseSearchConditions(false);

            // Add search condition for object type.
            {
                // This condition is added after the query conditions, so a query that also has an
                // 'o' key ends up with both object type conditions.
                SearchCondition condition = new SearchCondition();
                condition.ConditionType = MFConditionType.MFConditionTypeEqual;
                condition.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeObjectTypeID);
                condition.TypedValue.SetValue(MFDataType.MFDatatypeLookup, objectType);
                searchConditions.Add(-1, condition);
            }

            return PerformSearch(searchConditions, limit);
        }



        /// <summary>
        /// Runs a condition search capped at limit, then sorts according to the sortBy parameter.
        /// "score" (the default, compared case-insensitively) sorts by relevance, an integer sorts
        /// the wrapped results by that property definition, and any other text keeps the vault's
        /// order. Example: sortBy=100 skips score sorting and calls SortByProperty(100).
        /// </summary>
        private Results<ObjectVersion> PerformSearch(SearchConditions SCs, int limit)
        {
            ObjectSearchResults objectSearchResults = LogicContext.Vault.ObjectSearchOperations.SearchForObjectsByConditionsEx(
                SCs, (MFSearchFlags)64,
                false, // SearchSettings.ExcludeDeletedObjects; hardcoded.
                limit, 60);

            // We wish to modify sorting by score only.
            string sortBy = GetParameter("sortBy", "score");
            if (sortBy.Equals("score", StringComparison.InvariantCultureIgnoreCase))
                objectSearchResults.SortByScore(false);

            // Create a Results object.
            Results<ObjectVersion> retVal = new Results<ObjectVersion>(
                ObjectVersion.ParseVersions(objectSearchResults.Cast<CyviRelAPI.ObjectVersion>()),
                objectSearchResults.MoreResults
                );

            // Try to parse a property definition ID.
            int propertyDefId;
            if (int.TryParse(sortBy, out propertyDefId))
                retVal.SortByProperty(propertyDefId, LogicContext);

            // Return the results.
            return retVal;
        }

        /// <summary>
        /// Both count endpoints run the full search and count the returned items, so the count is
        /// capped by the same limit, 500 by default.
        /// </summary>
        [RestMethod("/objects/count")]
        public PrimitiveType<int> SearchCount()
        {
            return Search().Items.Length;
        }

        [RestMethod("/objects/(type)/count")]
        public PrimitiveType<int> SearchWithinObjectTypeCount(string typeParam)
        {
            return SearchWithinObjectType(typeParam).Items.Length;
        }

        /// <summary>
        /// Lists a view path and keeps only object-version items, dropping folders and other item
        /// types. sortBy defaults to -1, which means no sorting; any value of 0 or more sorts by
        /// that property definition.
        /// </summary>
        [RestMethod("/views/(path)/objects", CaseSensitiveParameters = true)]
        public Results<ObjectVersion> SearchObjects(string path)
        {
            FolderContentItems folderitems = SearchInPath(path);
            Results<ObjectVersion> ret = new Results<ObjectVersion>(
                folderitems.Items.Where(i => i.FolderContentItemType == MFFolderContentItemType.MFFolderContentItemTypeObjectVersion).Select(i => i.ObjectVersion),
                folderitems.MoreResults
                );

            // If the desired property to sort is defined, sort the object versions based on property value
            int sortBy = Parser.ParseInteger(GetParameter("sortBy", "-1"), "sortBy");
            if (sortBy >= 0)
                ret.SortByProperty(sortBy, LogicContext);

            return ret;
        }

        /// <summary>
        /// Builds a CSV export from form fields: PropertyDefIds and PropertyNames are JSON arrays
        /// giving the columns. When the vault sets a positive export limit, the view at viewPath is
        /// searched again through SearchInPath. Otherwise the object versions posted in
        /// ObjectsDetails are exported without a search.
        /// </summary>
        [RestMethod("/views/exportdatatofile", Method="POST")]
        public void ExportDataToFile()
        {
            var jsSerializer = new JavaScriptSerializer();
            //Timezone offset passed from the client
            var timezoneOffset = HttpContext.Request.Form["timeZoneOffset"];

            //Collect Properties
            var propertyDefIds = HttpContext.Request.Form["PropertyDefIds"];
            var propertyNames = HttpContext.Request.Form["PropertyNames"];

            var isPerformSearch = HttpContext.Request.Form["isPerformSearch"];

            // Ids and names pair up by position: the names become the header row and the ids
            // choose each cell value, so both arrays must be in the same order.
            var propertyIds = jsSerializer.Deserialize<int[]>(propertyDefIds).ToList();
            var exportPropertyNames = jsSerializer.Deserialize<string[]>(propertyNames).ToList();

            //recompute the export limit from vault level settings, in case it was changed
            MivaLia.Settings mfSettings = new MivaLia.Settings(LogicContext, LogicContext.Vault.GetGUID(), true);
            // The headers added below are read back by SearchInPath (limit, maximumRows and
            // isPerformSearch), which is how the vault export limit replaces the query-string
            // defaults for this search.
            if (mfSettings.VaultLevel.ExportViewMaxLimit > 0)
            {
                HttpContext.Request.Headers.Add("limit", mfSettings.VaultLevel.ExportViewMaxLimit.ToString());
                HttpContext.Request.Headers.Add("maximumRows", mfSettings.VaultLevel.ExportViewMaxLimit.ToString());

                //If the operation of search is required for views,filters or Temporary Search statute
                HttpContext.Request.Headers.Add("isPerformSearch", isPerformSearch);

                //'GARTANO' extension passed for exporting the maximum limit of objects
                HttpContext.Request.Headers.Add("X-Extensions", "GARTANO");

                string viewPath = HttpContext.Request.Form["viewPath"];
                var folderitems = SearchInPath(viewPath);

                //select the ObjVers from the folderitems
                var objVers = folderitems.Items.Where(folderContentItem => folderContentItem.ObjectVersion != null).Select(folderContentItem => folderContentItem.ObjectVersion.ObjVer).ToList();
                constructExportData(objVers, exportPropertyNames, propertyIds, timezoneOffset,folderitems.MoreResults);
            }
            else
            {
                //to export, if the view has data in the 'Objects Details' field. This data is available in the client.
                var objectDetails = HttpContext.Request.Form["ObjectsDetails"];
                // The list sent by the client is exported as given, with no vault search.
                List<ObjVer> objVers = jsSerializer.Deserialize<List<ObjVer>>(objectDetails);

                constructExportData(objVers, exportPropertyNames, propertyIds, timezoneOffset);
            }
        }

        /// <summary>
        /// Lists a view or search path. limit (default 200) and maximumRows come from the query
        /// string, but a request header of the same name overrides them. A path with folder levels
        /// counts as a view search. On page 0 of the exact path "_tempsearch" a direct object
        /// search is run; otherwise the parsed conditions are appended to the path as a search
        /// folder and the folder contents are fetched.
        /// </summary>
        [RestMethod("/views/(path)/searchws", CaseSensitiveParameters = true)]
        public FolderContentItems SearchInPath(string path)
		{
            FolderDefs pathDefs = FolderDefConverter.ToFolderDefs(path);
            int limit = Parser.ParseInteger(GetParameter("limit", "200"), "limit");
			// in case limit header is set, override the default value
			string[] limitHeaders = HttpContext.Request.Headers.GetValues("limit");
			// Only the first header value counts when several are present.
			if (limitHeaders != null && limitHeaders.Length != 0)
			{
				limit = Parser.ParseInteger(limitHeaders[0], "limit");
			}

            int currentPage = Parser.ParseInteger(GetParameter("currentPageNumber", "0"), "currentPageNumber");
            int maximumRows = Parser.ParseInteger(GetParameter("maximumRows", "0"), "maximumRows");
			// in case maximumRows header is set, override the default value
			string[] maximumRowsHeaders = HttpContext.Request.Headers.GetValues("maximumRows");
			if (maximumRowsHeaders != null && maximumRowsHeaders.Length != 0)
			{
				maximumRows = Parser.ParseInteger(maximumRowsHeaders[0], "maximumRows");
			}

            bool viewSearch = pathDefs.Count > 0; // Do not attach (overlap) the search definition in case it is a temp. search so that we get proper KeepSelected behaviour elsewhere
            SearchConditions SCs = ParseSearchConditions(viewSearch);
            // tempSearch is true when no condition tests the object type ID with equality; it
            // decides below whether all object types are searched.
            bool tempSearch = !SCs.Cast<SearchCondition>().Any(sc => sc.ConditionType == MFConditionType.MFConditionTypeEqual && sc.Expression.Type == MFExpressionType.MFExpressionTypeStatusValue && sc.Expression.DataStatusValueType == MFStatusType.MFStatusTypeObjectTypeID); // Check if object type search condition was set

            SearchDef searchDef = new SearchDef();
            searchDef.Conditions = SCs;

            // Only for view searches: the definition looks in all versions instead of returning
            // the latest visible one.
            if (viewSearch)
            {
                searchDef.LookInAllVersions = true;
                searchDef.ReturnLatestVisibleVersion = false;
            }

            // Extract possible saved view id specifier from the current path
			// (the actual view we're searching within)
            string savedViewId, savedViewParent;
            ExpressionEx folderExpression;
            FolderDefConverter.ExtractViewParametersFromFolderPath(LogicContext, pathDefs, out savedViewId, out folderExpression, out savedViewParent);
            // The vault root is read as the search folder when the view mode is loaded below.
            if (savedViewId == "_vaultroot")
            {
                savedViewId = "_searchfolder";
            }

            ViewModeInfo modeInfo = ViewModeInfo.UnserializeViewMode(LogicContext, savedViewId);
            FolderUIState uiState = new FolderUIState(FolderUIStateProvider.GetUIState(new CyviRel.Web.Service.Structs.Input.FolderInfo((CyviRelAPI.MFFolderUIStateLocationType)7), false, LogicContext));

            List<FolderDef> resultPath = new List<FolderDef>();
            // resultPath always begins with this fixed entry; the path's own folder levels are
            // appended after the folder listing.
            resultPath.Add(new FolderDef((CyviRelAPI.MFFolderDefType)2, 11L));

			// If a temporary search was performed (path=_tempsearch), take a shortcut and perform a minimal search query
			MFSearchFlags extraFlags;
			// Only page 0 takes this shortcut; later pages of "_tempsearch" go through
			// GetFolderContents below.
			if (currentPage == 0 && path.CompareTo("_tempsearch") == 0)
			{
				extraFlags = MFSearchFlags.MFSearchFlagNone;
				// All object types are searched only for a temporary search with no object type
				// condition, and only when there is no saved view mode or the mode groups by
				// object type. A path with folder levels looks in all versions instead, whichever
				// branch is taken.
				if (tempSearch && (modeInfo == null || (modeInfo.DisplayMode & GroupingInfo.GroupingInfoGroupObjectsByObjectType) == GroupingInfo.GroupingInfoGroupObjectsByObjectType))
					extraFlags = pathDefs.Count > 0 ? MFSearchFlags.MFSearchFlagLookInAllVersions : MFSearchFlags.MFSearchFlagLookAllObjectTypes;
				else
					extraFlags = pathDefs.Count > 0 ? MFSearchFlags.MFSearchFlagLookInAllVersions : MFSearchFlags.MFSearchFlagNone;

                // Both options OR extra flags onto the choice above. Each needs the exact text
                // "true", and includeUnmanaged defaults to "true", so its flag is set unless the
                // caller sends another value.
                string resultsFromEachRepository = GetParameter("resultsFromEachRepository", "");
                if (resultsFromEachRepository == "true")
                    extraFlags = extraFlags | (MFSearchFlags)128;

				// This code is used when we search from the 'search all' UI.
				string includeUnmanaged = GetParameter("includeUnmanaged", "true");
				if (includeUnmanaged == "true")
				{
					extraFlags = extraFlags | (MFSearchFlags)64;
				}

				ObjectSearchResults contents = LogicContext.Vault.ObjectSearchOperations.SearchForObjectsByConditionsEx(SCs, extraFlags, false /* SearchSettings.ExcludeDeletedObjects; hardcoded */, limit, 60);
				// This branch always sorts by score and ignores the sortBy parameter used by
				// PerformSearch.
				contents.SortByScore(false);

				return new FolderContentItems(contents, folderExpression, "/"+path, savedViewId, modeInfo, limit, savedViewParent, uiState, resultPath);
			}

			// If we're currently searching based on a saved view, replace the search definition folder entry's search
			// conditions with the one we've parsed from input params
            string[] isPerformSearch = HttpContext.Request.Headers.GetValues("isPerformSearch");
            // The search folder is appended when the header is absent or its first value is true.
            // "false" lists the saved view unchanged, and Convert.ToBoolean throws FormatException
            // for any text other than true or false.
            if (isPerformSearch == null || (isPerformSearch.Length != 0 && Convert.ToBoolean(isPerformSearch[0])))
            {
                CyviRelAPI.FolderDef searchItem = new FolderDefClass();
                searchItem.SetSearchDef(searchDef);
                pathDefs.Add(-1, searchItem);

            }
            // pathDefs includes the search folder when it was added, so resultPath built below
            // reflects it too.
            CyviRelAPI.FolderContentItems folderContentsItems = LogicContext.Vault.ViewOperations.GetFolderContents(pathDefs);

            resultPath.AddRange(APIFolderDefsToStructFolderDef(pathDefs));
			
			return new FolderContentItems(LogicContext, folderContentsItems, folderExpression, "/" + path, savedViewId, modeInfo, limit, savedViewParent, uiState, true, false,resultPath, true);
		}

        /// <summary>
        /// Turns query-string keys into search conditions. Each key is lower-cased, cut after its
        /// first underscore and parsed for the operator and condition kind, while its value comes
        /// from Request.Params; keys the tree cannot parse are skipped. Outside a view search,
        /// deleted objects are excluded by default. Inside a view search, no deleted condition is
        /// added unless a 'd' key asks for one.
        /// </summary>
        public SearchConditions ParseSearchConditions(bool viewSearch)
        {
            SearchCondition condition = new SearchCondition();
            SearchConditions searchConditions = new SearchConditions();
			bool? searchDeleted = false;
            if (viewSearch)
                searchDeleted = null; // When searching within a view (e.g. regular search from All Contents), only use the delete conditions given as input params. Otherwise, regular search results do not exclude deleted objects.

			// For each query string parameter, create a corresponding search condition.
			foreach (string key in HttpContext.Request.QueryString)
            {
                // Lower-casing makes keys case-insensitive, so "P100" and "p100" parse the same.
                string conditionKey = key.ToLower();

                // Paging and transport parameters are not search conditions.
                if (conditionKey == "limit" ||
                    conditionKey == "restpath" ||
                    conditionKey == "currentpagenumber" ||
                    conditionKey == "maximumrows" ||
                    conditionKey == "_method" ||
                    conditionKey == "presharedkey" ||
                    conditionKey == "resultsfromeachrepository" ||
                    conditionKey == "includeUnmanaged"
                    )
                {
                    continue;
                }
                string conditionValue = HttpContext.Request.Params[key];
                string value;

                // In compatibility mode the value goes through valueParser. Otherwise a lone NUL
                // character means a NULL search value, and any other text is used without parsing.
                if (Helper.GARTANOCompatibility)
                {
                    var conditionValues = valueParser.Parse(conditionValue);
                    value = "";
                    if (conditionValues.ContainsKey("value"))
                        value = conditionValues["value"].ToString();
                }
                else
				{
					// This is a real wildcard search.
					if (conditionValue == "\0")
					{
						value = null;
					}
					else
					{
						// This is a simple search. Wildcards are used here, so don't
						// try to parse the value.
						value = conditionValue;
					}
				}

                // Text up to the first underscore is dropped so the same condition can be sent
                // more than once: "a_p100" and "b_p100" both parse as "p100" and give two
                // conditions.
                int underScoreIndex = conditionKey.IndexOf('_');

                if (underScoreIndex != -1)
                    conditionKey = conditionKey.Substring(underScoreIndex + 1);

                // Defaults the parser may overwrite: no negation and no data function.
                var values = new Dictionary<string, object>();
                values["negated"] = 0;
                values["func"] = MFDataFunction.MFDataFunctionNoOp;
                // A key the operator tree rejects adds no condition and does not fail the request.
                try
                {
                    operatorParser.Parse(conditionKey, values);
                }
                catch
                {
                    continue;
                }
                MFConditionType op = (MFConditionType)values["condition"];

                // Each '!' flips the operator once through negatedOperators, so an even count
                // restores the original operator.
                int negated = (int)values["negated"];
                while (negated-- > 0)
                    op = negatedOperators[op];
                condition.ConditionType = op;

                //Indicates the type of query the current search is made for
                ParamType searchType = (ParamType)values["search"];

                bool isAlreadyAdded = false;

                switch (searchType)
                {
                    case (ParamType.QuickSearch):
                        {
                            // Only Equal, which becomes Contains, or Contains itself are accepted;
                            // any other operator, including a negated one, throws
                            // ArgumentException.
                            if (condition.ConditionType == MFConditionType.MFConditionTypeEqual)
                                condition.ConditionType = MFConditionType.MFConditionTypeContains;
                            if (condition.ConditionType != MFConditionType.MFConditionTypeContains)
                                throw new ArgumentException("Quick search can only be performed with '*=' or '=' operators. These are handled the same.");
                            object searchFromTarget = null;
                            values.TryGetValue("target", out searchFromTarget);
                            // Without target or word-matching letters in the key, this target flag
                            // and all-words matching are used; file data is searched in every
                            // case.
                            searchFromTarget = searchFromTarget ?? (MFFullTextSearchFlags)0x30000000;

                            object matchThese = null;
                            values.TryGetValue("words", out matchThese);
                            matchThese = matchThese ?? MFFullTextSearchFlags.MFFullTextSearchFlagsTypeAllWords;

                            condition.Expression.SetAnyFieldExpression(MFFullTextSearchFlags.MFFullTextSearchFlagsLookInFileData | (MFFullTextSearchFlags)searchFromTarget | (MFFullTextSearchFlags)matchThese);


                            // The value is decoded before use; a null value gives a NULL text
                            // value.
                            value = Helper.DecodeURIPart(value);
                            if (value != null)
                                condition.TypedValue.SetValue(MFDataType.MFDatatypeText, value);
                            else
                                condition.TypedValue.SetValueToNULL(MFDataType.MFDatatypeText);
                            break;
                        }
                    case (ParamType.TypedValue):
                        {
                            // The first character of the value selects the data type, and the rest
                            // is converted to that type. An empty value sets neither an expression
                            // nor a value here.
                            if (!string.IsNullOrEmpty(value))
                            {
                                MFDataType dataType = DataTypeCharMapping.GetDataType(value[0]);
                                condition.Expression.SetTypedValueExpression(dataType, 0, MFParentChildBehavior.MFParentChildBehaviorNone);
                                CyviRelAPI.TypedValue val = TypedValueConverter.ToValue(value.Substring(1), dataType);
                                condition.TypedValue.SetValue(dataType, val);
                            }

                            break;
                        }
                    case (ParamType.ValueList):
                        {
                            // The list ID is the integer parsed after "vl" in the key; the
                            // condition tests a multi-select lookup against that list.
                            int valueListId = (int)values["id"];
                            condition.Expression.SetTypedValueExpression(MFDataType.MFDatatypeMultiSelectLookup, valueListId, MFParentChildBehavior.MFParentChildBehaviorNone);

                            if (string.IsNullOrEmpty(value))
                                condition.TypedValue.SetValueToNULL(MFDataType.MFDatatypeMultiSelectLookup);
                            else
                            {
                                var ids = new List<int>();
                                // Entries are comma separated. An entry starting with 'e' is an
                                // external ID looked up in the list; any other entry is decoded
                                // and split on commas again, so an encoded comma also separates
                                // IDs. Int32.Parse throws on text that is not a number.
                                foreach (string list in value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                                {
                                    if (list.StartsWith("e"))
                                        ids.Add(ExternalIdToInternal(list.Substring(1), valueListId));
                                    else
                                    {
                                        // In the case the search is a simple search, decode the parameters.
                                        var splittedIds = Helper.DecodeURIPart(list).Split(',');

                                        foreach (string id in splittedIds)
                                            ids.Add(Int32.Parse(id));
                                    }
                                }
                                condition.TypedValue.SetValue(MFDataType.MFDatatypeMultiSelectLookup, ids.ToArray());
                            }
                            break;
                        }
                    case (ParamType.Property):
                        {
                            // The key gives the property ID and, optionally, a data type letter;
                            // without the letter the type is read from the vault's property
                            // definition.
                            int propertyDefId = (int)values["id"];
                            MFDataType propertyDataType;

                            if (values.ContainsKey("type"))
                                propertyDataType = (MFDataType)values["type"];
                            else
                                propertyDataType = LogicContext.Vault.PropertyDefOperations.GetPropertyDef(propertyDefId).DataType;

                            condition.Expression.SetPropertyValueExpression(propertyDefId, MFParentChildBehavior.MFParentChildBehaviorNone);
                            // func stays NoOp unless the key had an 'f' part naming a data
                            // function.
                            condition.Expression.DataPropertyValueDataFunction = (MFDataFunction)values["func"];

                            // A non-empty value is decoded and converted to the property's type;
                            // an empty value searches for a NULL value of that type.
                            if (!string.IsNullOrEmpty(value))
                            {
                                value = Helper.DecodeURIPart(value);
                                condition.TypedValue = TypedValueConverter.ToValue(value, propertyDataType);
                            }
                            else
                                condition.TypedValue.SetValueToNULL(propertyDataType);


                            break;
                        }
                    case (ParamType.ObjectType):
                        {
                            // A value containing 'v' names a predefined filter. The text after the
                            // first character is parsed case-insensitively as a filter name, and
                            // the filter's own conditions are added directly, so the parsed
                            // operator is not used. An unknown name makes Enum.Parse throw.
                            if (value.Contains("v"))
                            {
                                isAlreadyAdded = true;
                                string filterName = value.Substring(1);
                                SearchCriteriaClass searchCriteria = new SearchCriteriaClass();
                                MFPredefinedSearchFilterType predefinedFilter = (MFPredefinedSearchFilterType)Enum.Parse(typeof(MFPredefinedSearchFilterType), filterName, true);
                                searchCriteria.PredefinedSearchFilter = predefinedFilter;
                                foreach (SearchCondition predefinedCondition in searchCriteria.GetAsSearchConditions(false, false, false))
                                    searchConditions.Add(-1, predefinedCondition);
                                break;
                            }
                            // Any other value is an object type ID, with "0" mapped to the fixed
                            // ID -102; int.Parse throws on text that is not a number.
                            if (value == "0")
                            {
                                condition.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeObjectTypeID);
                                condition.TypedValue.SetValue(MFDataType.MFDatatypeLookup, -102);
                            }
                            else
                            {
                                condition.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeObjectTypeID);
                                condition.TypedValue.SetValue(MFDataType.MFDatatypeLookup, int.Parse(value));
                            }
                            break;
                        }
                    case (ParamType.ObjectID):
                        {
                            // The value must be an integer; int.Parse throws otherwise.
                            condition.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeObjectID);
                            condition.TypedValue.SetValue(MFDataType.MFDatatypeInteger, int.Parse(value));
                            break;
                        }
                    case (ParamType.ExportedSearch):
                        {
                            // The exported search string expands into its own conditions, which
                            // are appended directly, so the per-key condition is not added.
                            isAlreadyAdded = true;
                            searchConditions.AppendFromExportedSearchString(value);
                            break;
                        }
                }

                // A 'd' key only sets searchDeleted. "include" drops the deleted condition, "true"
                // or "false" (parsed case-insensitively by bool.Parse) matches deleted or
                // non-deleted objects, and any other text throws. A later 'd' key overrides an
                // earlier one.
                if (searchType == ParamType.Deleted)
                {
                    if (condition.ConditionType != MFConditionType.MFConditionTypeEqual)
                        throw new ArgumentException("The deleted condition must use equality operator");
					if (value == "include")
					{
						searchDeleted = null;
					}
					else
					{
						searchDeleted = bool.Parse(value);
					}
                }
                else
                {
                    if (!isAlreadyAdded)
                        searchConditions.Add(-1, condition);
                }
            }

            // The deleted condition is added once, after all keys, from the last setting.
            if (searchDeleted != null)
            {
                condition.ConditionType = MFConditionType.MFConditionTypeEqual;
                condition.TypedValue.SetValue(MFDataType.MFDatatypeBoolean, searchDeleted.Value);
                condition.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeDeleted);
                searchConditions.Add(-1, condition);
            }
            return searchConditions;
        }

        /// <summary>
        /// Looks up an item in the given value list by comparing the value-list item property with
        /// code 7 to externalId for text equality. An empty result throws NotFoundException;
        /// otherwise the ID at index 1 of the results is returned.
        /// </summary>
        private int ExternalIdToInternal(string externalId, int valueListId)
        {
            var condition = new SearchCondition();
            condition.TypedValue.SetValue(MFDataType.MFDatatypeText, externalId);
            condition.ConditionType = MFConditionType.MFConditionTypeEqual;
            condition.Expression.SetValueListItemExpression((MFValueListItemPropertyDef)7, MFParentChildBehavior.MFParentChildBehaviorNone);

            var search = new SearchConditions();
            search.Add(-1, condition);

            ValueListItemSearchResults result = LogicContext.Vault.ValueListItemOperations.SearchForValueListItems(
                valueListId,
                search,
                false, // SearchSettings.ExcludeDeletedObjects; hardcoded.
                MFExternalDBRefreshType.MFExternalDBRefreshTypeNone
                );

            if (result.Count == 0)
            {
                throw new NotFoundException(string.Format("Item with external ID '{0}' not found.", externalId));
            }
            else
                return result[1].ID;
        }

		/// <summary>
		/// Returns the search state stored for the current context; SaveSearchState below writes
		/// it.
		/// </summary>
		[RestMethod("/views/searchstate")]
		public Object GetSearchState()
		{
            return SearchInfo.UnserializeSearchInfos(LogicContext);
		}

        /// <summary>
        /// Stores the given search info and reports true; errors from serialization propagate to
        /// the caller.
        /// </summary>
        [RestMethod("/views/savesearchstate", CaseSensitiveParameters = true, Method = "PUT")]
        public PrimitiveType<bool> SaveSearchState(SearchInfo searchInfo)
        {
            SearchInfo.SerializeSearchInfos(LogicContext, searchInfo);
            return true;
        }
		
		
        #region Add new view

        /// <summary>
        /// Filled by the static constructor; maps each operator to its negation in both directions.
        /// </summary>
        static Dictionary<MFConditionType, MFConditionType> negatedOperators = new Dictionary<MFConditionType, MFConditionType>();

        /// <summary>
        /// Parses key with operatorParser, replaces key with the string Parse returns, then applies
        /// any '!' negations. Unlike ParseSearchConditions it presets nothing, so negation applies
        /// only if the parser set "negated". A parse failure, or a missing "condition", throws to
        /// the caller.
        /// </summary>
        public MFConditionType GetOperator(ref string key)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            key = operatorParser.Parse(key, values);

            MFConditionType condition = (MFConditionType)values["condition"];

            if (values.ContainsKey("negated"))
            {
                int negated = (int)values["negated"];
                while (negated-- > 0)
                    condition = negatedOperators[condition];
            }

            return condition;
        }

        /// <summary>
        /// Adds a new view to a default view category
        /// </summary>
        /// <param name="searchView">the new view with its name, common flag and the path to search in</param>
        /// <returns>the added view, or null if a view with the same name already exists</returns>
        [RestMethod("/views", Method="PUT", CaseSensitiveParameters = true)]
        public View AddView(View searchView)
        {
            // A name already used by a top-level view in category 0 (compared case-insensitively,
            // invariant culture) returns null before anything is created.
            var newView = new ViewClass();

            var resultView = default(CyviRelAPI.View);
            var searchIn = searchView.SearchIn;

            foreach (CyviRelAPI.View v in LogicContext.Vault.ViewOperations.GetViews((MFViewCategory)0))
            {
                if (string.Compare(searchView.Name, v.Name, true, CultureInfo.InvariantCulture) == 0 && !v.HasParent)
                {
                    return null;
                }
            }

            // false marks a non-view search, so the new view's conditions exclude deleted objects
            // unless a 'd' key says otherwise; the conditions of the view named in SearchIn are
            // merged in below.
            var newViewSearchConditions = ParseSearchConditions(false);
            newView.SearchConditions = getAllSearchConditions(searchIn, newViewSearchConditions);
            newView.Name = searchView.Name;
            newView.ViewType = (MFViewType)0;
            newView.Common = searchView.Common;
            try
            {
                resultView = LogicContext.Vault.ViewOperations.AddView(newView);
            }
            catch (Exception)
            {
                throw;
            }

            return new View(resultView);
        }

        /// <summary>
        /// Removes the given view from the vault, deleting it from the vault permanently
        /// </summary>
        /// <param name="viewID">Id of the view to be removed</param>
        [RestMethod("/views/(:viewID)", Method = "DELETE")]
        public void RemoveView(string viewID)
        {
            try
            {
                // Convert.ToInt32 throws FormatException for an ID that is not a number, and vault
                // errors are rethrown unchanged.
                LogicContext.Vault.ViewOperations.RemoveView(Convert.ToInt32(viewID));
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Update an existing view
        /// </summary>
        /// <param name="newUpdatedView">view whose name selects the view to update and whose settings are applied to it</param>
        [RestMethod("/views/updateview", Method = "PUT")]
        public View UpdateView(View newUpdatedView)
        {
            // Conditions are parsed before any view is touched, so a bad query fails without
            // changes. They are written to the first top-level view whose name matches
            // case-insensitively; only its conditions and Common flag change.
            var searchConditions = ParseSearchConditions(false);
            Views views = LogicContext.Vault.ViewOperations.GetViews((MFViewCategory)0);
            var searchIn = newUpdatedView.SearchIn;

            foreach (CyviRelAPI.View v in views)
            {
               if (string.Compare(newUpdatedView.Name, v.Name, true, CultureInfo.InvariantCulture) == 0 && !v.HasParent)
               {
                   //sets the new criteria for the selected search
                   v.SearchConditions = getAllSearchConditions(searchIn, searchConditions);
                   v.Common = newUpdatedView.Common;
                   return new View(LogicContext.Vault.ViewOperations.UpdateView(v));
               }
            }

            //Because no view found with the given search name
            return null;
        }

        /// <summary>
        /// Appends the conditions of the view named at the end of viewPath to
        /// currentSearchConditions and returns that same collection. The last segment after any
        /// '/', 'V' or 'L' is taken as the view ID. Example: "/V5" splits into "", "" and "5", and
        /// its last 'V' comes after any 'L', so view 5's conditions are added. A path without 'V'
        /// comes back unchanged.
        /// </summary>
        private SearchConditions getAllSearchConditions(string viewPath, CyviRelAPI.SearchConditions currentSearchConditions)
        {
            char[] splitChar = new char[3] { '/', 'V', 'L' };
            var lastViewAndLastFolder = viewPath.Split(splitChar);
            int lastIndex = lastViewAndLastFolder.Length - 1;
            string lastFolderOut = lastViewAndLastFolder[lastIndex];
            SearchConditions viewConditionsOut = new SearchConditions();

            int view = viewPath.LastIndexOf('V');
            int list = viewPath.LastIndexOf('L');

            // An empty last segment, as in "/V5/", leaves viewConditionsOut empty and ends in the
            // exception below, as does a view with no conditions.
            if (viewPath.Contains('V') && list < view)
            {
                if (lastFolderOut != "")
                {
                    viewConditionsOut = LogicContext.Vault.ViewOperations.GetView(Convert.ToInt32(lastFolderOut)).SearchConditions;
                }
                if (viewConditionsOut.Count != 0)
                {
                    foreach (SearchCondition sc in viewConditionsOut)
                    {
                        // add the new criteria to the existing values.
                        currentSearchConditions.Add(-1, sc);
                    }
                }
                else
                {
                    throw new Exception("Search within this folder condition is not supported for this folder");
                }
            }
            // A path whose last 'L' follows its last 'V' is rejected.
            if (viewPath.Contains('V') && list > view)
            {
                throw new Exception("Search within this folder condition is not supported for this folder");
            }
            return currentSearchConditions;
        }

        #endregion
        
        /// <summary>
        /// Fetches the versions and properties of all given ObjVers in one vault call and wraps
        /// each result in the service structure.
        /// </summary>
        private List<ObjectVersionAndProperties> GetObjectVersionAndPropertiesOfMultipleObjects(ObjVers objVerValues)
        {
            var objectversionandPropertiesList = new List<ObjectVersionAndProperties>();

            foreach (object objectVersionAndProperties in LogicContext.Vault.ObjectOperations.GetObjectVersionAndPropertiesOfMultipleObjects(objVerValues, false, true,false,false))
            {
                var objectversionandProperties = new ObjectVersionAndProperties((CyviRelAPI.ObjectVersionAndProperties)objectVersionAndProperties);
                objectversionandPropertiesList.Add(objectversionandProperties);
            }

            return objectversionandPropertiesList;
        }

        /// <summary>
        /// Writes the CSV export straight to the response and closes it. Object versions are
        /// fetched in batches, and a batch is flushed once it exceeds 100 entries: 250 inputs are
        /// fetched as 101, 101 and 48. The file holds a separator hint line, the header row from
        /// propertyNames, one row per object and a closing summary message. contentLength adds up
        /// the UTF-8 bytes of each part for the Content-Length header.
        /// </summary>
        private void constructExportData(IEnumerable<ObjVer> objVers, IEnumerable<string> propertyNames, List<int> propertyIds, string timezoneOffset, bool haveMoreResults = false)
        {
            var objVerValues = new CyviRelAPI.ObjVers();
            var objectVersionsAndPropertiesList = new List<ObjectVersionAndProperties>();
            var messageToSend = CyviRel.Web.Service.I18n.GetTranslations();

            long contentLength = 0;
            int keyValue = 0;
            var fileName = messageToSend.GetString("ExportToFile.Name");

            foreach (ObjVer objVer in objVers)
            {
                //converts a Client Data Structure ObjVers to PRIVITOR DataStructure ObjVers
                CyviRelAPI.ObjVer objectVersion = objVer.toMFType();

                // keyValue restarts at 0 with each new batch, so keys are positions within the
                // batch.
                objVerValues.Add(keyValue, objectVersion);
                keyValue++;
				if (objVerValues.Count > 100)
				{
                    objectVersionsAndPropertiesList.AddRange(GetObjectVersionAndPropertiesOfMultipleObjects(objVerValues));
					objVerValues = new CyviRelAPI.ObjVers();
					keyValue = 0;
				}
            }

            //Get the Object Version and Properties of the objects 
            if (objVerValues.Count > 0)
	        {
                objectVersionsAndPropertiesList.AddRange(GetObjectVersionAndPropertiesOfMultipleObjects(objVerValues));
            }

            HttpContext.Response.Clear();
            HttpContext.Response.ClearHeaders();
            HttpContext.Response.ContentType = CyviRel.Web.Service.Utils.MimeMapping.GetMimeMapping(".csv");
            HttpContext.Response.ContentEncoding = Encoding.UTF8;

            var cultureInfo = CultureInfo.InvariantCulture;
            var date = DateTime.UtcNow;
            int offset;
            // The client's offset in minutes is added to UTC for the file name only; a missing or
            // non-integer offset leaves UTC. Example: 12:30 UTC with offset 120 gives the time
            // part 02:30 PM.
            if (!string.IsNullOrEmpty(timezoneOffset))
            {
                if (int.TryParse(timezoneOffset, out offset))
                {
                    date = date.AddMinutes(offset);
                }
            }
            // The pattern uses a 12-hour clock with an AM/PM marker, and under the invariant
            // culture its slashes come out as '/'.
            fileName = string.Format("{0} ({1}).csv", fileName, date.ToString("yyyy/MM/dd hh:mm tt", cultureInfo));

            fileName = Helper.EncodeDocumentFileName(fileName);

            HttpContext.Response.AppendHeader("Content-Disposition", "attachment; filename=\"" + fileName + "\"");

            var exportDataBuilder = new StringBuilder();

            try
            {
                // The first line "sep=," names the field separator for spreadsheet programs that
                // read it.
                string firstRow = "sep=," + Environment.NewLine;
                HttpContext.Response.Write(firstRow);
                contentLength = Encoding.UTF8.GetBytes(firstRow).Count();
                string postColumnHeading = constructExportRow(propertyNames, exportDataBuilder) + Environment.NewLine;

                HttpContext.Response.Write(postColumnHeading);
                contentLength += Encoding.UTF8.GetBytes(postColumnHeading).Count();

                // Data rows are written inside exportObjectsData, which returns their byte count.
                contentLength += exportObjectsData(objectVersionsAndPropertiesList, propertyIds, exportDataBuilder);

                var indicationMessage = string.Format(messageToSend.GetString("ExportToFile.SuccessMessage"), objectVersionsAndPropertiesList.Count);
                // The truncation note is added only when the search reported more results than
                // were exported.
                if (haveMoreResults)
                {
                    indicationMessage = indicationMessage + ' ' + messageToSend.GetString("ExportToFile.ResultsExceedsMessage");
                }
                addIndicationMessage(indicationMessage);
                contentLength += Encoding.UTF8.GetBytes(Environment.NewLine + indicationMessage + Environment.NewLine).Count();
                // Content-Length is appended only if every write succeeded; the finally block
                // flushes and closes the response either way.
                HttpContext.Response.AppendHeader("Content-Length", contentLength.ToString());
            }
            finally
            {
                HttpContext.Response.Flush();
                HttpContext.Response.Close();
            }
        }

        /// <summary>
        /// Writes the summary on its own line after a line break. When the summary contains a quote
        /// or a comma, its quotes are doubled.
        /// </summary>
        private void addIndicationMessage(string indicationMessage)
        {
            if (indicationMessage.IndexOfAny(new char[2] { '"', ',' }) != -1)
            {
                indicationMessage = indicationMessage.Replace("\"", "\"\"");
            }
            HttpContext.Response.Write(Environment.NewLine);
            HttpContext.Response.Write(indicationMessage);
            HttpContext.Response.Write(Environment.NewLine);
        }

        /// <summary>
        /// Joins values into one CSV line. A value containing a quote or comma is wrapped in quotes
        /// with its inner quotes doubled, so a,"b becomes "a,""b". The shared builder is cleared
        /// before returning, so the next row starts empty.
        /// </summary>
        private string constructExportRow(IEnumerable<string> values, StringBuilder exportDataBuilder)
        {
            foreach (string value in values)
            {
                if (value.IndexOfAny(new char[2] { '"', ',' }) != -1)
                {
                    exportDataBuilder.AppendFormat("\"{0}\"", value.Replace("\"", "\"\""));
                }
                else
                {
                    exportDataBuilder.Append(value);
                }
                exportDataBuilder.Append(',');
            }
            // TrimEnd removes every trailing comma, not just the last one; for this reason
            // exportObjectsData writes a single space, not an empty string, for a missing cell.
            string fmtOut = exportDataBuilder.ToString().TrimEnd(',');
            exportDataBuilder.Clear();
            return fmtOut;
        }

        /// <summary>
        /// Writes one CSV row per object, with one cell per entry of propertyIds, and returns the
        /// UTF-8 byte count written. Non-negative IDs look up the object's property with that ID,
        /// and negative IDs select built-in fields in the switch. A missing property, an unknown
        /// negative ID or a null value gives a single space.
        /// </summary>
        private long exportObjectsData(IEnumerable<ObjectVersionAndProperties> objectVersionsAndPropertiesList, List<int> propertyIds, StringBuilder exportDataBuilder)
        {
            string exportData = string.Empty;
            long contentLength = 0;
            foreach (ObjectVersionAndProperties objectVersionAndProperties in objectVersionsAndPropertiesList)
            {
                var exportValues = new List<string>();

                foreach (int propertyId in propertyIds)
                {
                    bool foundData = false;
                    if (propertyId >= 0)
                    {
                        foreach (CyviRel.Web.Service.Structs.PropertyValue propertyValue in objectVersionAndProperties.Properties)
                        {
                            if (propertyValue.PropertyDef == propertyId)
                            {
                                // Timestamps are parsed again from their display text and
                                // converted to the server's local time; other types use the
                                // display text as is.
                                if (propertyValue.TypedValue.DataType == MFDataType.MFDatatypeTimestamp)
                                    exportData = Convert.ToString(Convert.ToDateTime(propertyValue.TypedValue.DisplayValue).ToLocalTime());
                                else
                                    exportData = propertyValue.TypedValue.DisplayValue;
                                foundData = true;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // continue skips the rest of the loop, so no cell at all is added for
                        // -9999.
                        if (propertyId == -9999)
                            continue;

                        switch (propertyId)
                        {
                            case -1:
                                exportData = objectVersionAndProperties.ObjectVersion.Title; foundData = true;
                                break;
                            case -2:
                            case -19:
                                try
                                {
                                    // The object type name needs a vault call; if that call fails,
                                    // the cell is left empty and the export goes on.
                                    exportData = new ObjType(LogicContext.Vault.ObjectTypeOperations.GetObjectType(objectVersionAndProperties.ObjectVersion.ObjVer.Type), LogicContext.Vault.SessionInfo).Name;
                                }
                                catch (System.Exception)
                                {
                                    exportData = ""; 
                                }
                                foundData = true;
                                break;
                            case -3:
                                // The size is filled only for single-file objects, and the
                                // check-out time only for checked-out objects; otherwise these
                                // cells are empty strings.
                                exportData = objectVersionAndProperties.ObjectVersion.SingleFile ? Convert.ToString(objectVersionAndProperties.ObjectVersion.Files[0].Size) : ""; foundData = true; break;
                            case -5:
                                exportData = Convert.ToString(objectVersionAndProperties.ObjectVersion.CheckedOutToUserName); foundData = true; break;
                            case -6:
                                exportData = objectVersionAndProperties.ObjectVersion.ObjectCheckedOut ? Convert.ToString(objectVersionAndProperties.ObjectVersion.CheckedOutAtUtc.ToLocalTime()) : ""; foundData = true; break;
                            case -7:
                                exportData = Convert.ToString(objectVersionAndProperties.ObjectVersion.DisplayID); foundData = true; break;
                            case -8:
                                exportData = Convert.ToString(objectVersionAndProperties.ObjectVersion.ObjVer.Version); foundData = true; break;
                            case -13:
                                exportData = Convert.ToString(objectVersionAndProperties.ObjectVersion.CreatedUtc.ToLocalTime()); foundData = true;
                                break;
                            case -14:
                                exportData = Convert.ToString(objectVersionAndProperties.ObjectVersion.LastModifiedUtc.ToLocalTime()); foundData = true;
                                break;
                            default: break;
                        }
                    }

                    // exportData keeps its value from the previous cell, so foundData alone
                    // decides whether that value is used.
                    if (foundData && exportData != null)
                    {
                        exportValues.Add(exportData);
                    }
                    else
                    {
                        exportValues.Add(" ");
                    }
                }

                var objectDataRow = constructExportRow(exportValues.ToArray(), exportDataBuilder) + Environment.NewLine;
                HttpContext.Response.Write(objectDataRow);
                contentLength += Encoding.UTF8.GetBytes(objectDataRow).Count();
            }
            return contentLength;
        }
    }
}
