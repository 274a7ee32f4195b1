/*
 * Tests the rules the object jobs rest on. Parser turns URL segments into object versions, file
 * versions and booleans, and PropertyValue JSON converts to a typed value chosen by its DataType.
 * SearchHandler turns a query string into an ordered SearchConditions collection. CheckOutScope
 * checks an object out and, on dispose, checks it in after Commit or undoes the check-out
 * otherwise. The search and check-out tests log in through RestObjectJobsTests.LogIn and work
 * inside a request context from client.Within, taking a LogicContext from it. The check-out test
 * works on one vault object in sequence, so each step expects the version the step before left.
 */
using System;
using System.Linq;
using CyviRelAPI;
using Newtonsoft.Json;
using PRIVITOR.RestHandlers;
using PRIVITOR.Utils;
using Xunit;

namespace CyviRel.Tests
{
    /// <summary>The rules that the object jobs rest on: identifiers, property values, search conditions, check-out scopes.</summary>
    [Collection("Stand-in vault")]
    public class RestRulesTests
    {
        [Fact]
        public void ParserReadsObjectIDsVersionsAndFiles()
        {
            // The three segments are object type, object ID and version, each parsed as an
            // integer.
            ObjVer objVer = Parser.GetObjVer("0", "12", "3");
            Assert.Equal(new[] { 0, 12, 3 }, new[] { objVer.Type, objVer.ID, objVer.Version });
            // "latest" becomes version -1 with or without the extra argument and in any letter
            // case.
            Assert.Equal(-1, Parser.GetObjVer("0", "12", "latest", true).Version);
            Assert.Equal(-1, Parser.GetObjVer("0", "12", "LATEST").Version);
            // A literal -1 is refused even though it is the value "latest" maps to, so the word is
            // the only way to ask for the latest version.
            Assert.Equal("A specific version is needed.", Assert.Throws<ArgumentException>(() => Parser.GetObjVer("0", "12", "-1")).Message);
            // The message names the parameter and repeats the raw text that failed to parse.
            Assert.Equal("The parameter 'object ID' must be an integer, not 'x12'.", Assert.Throws<ArgumentException>(() => Parser.GetObjID("0", "x12")).Message);
            // File versions follow the same rule: "latest" becomes -1.
            FileVer fileVer = Parser.GetFileVer("7", "latest");
            Assert.Equal(new[] { 7, -1 }, new[] { fileVer.ID, fileVer.Version });
            // "1" reads as true, but "yes" is refused with ArgumentException rather than taken as
            // true.
            Assert.True(Parser.ParseBoolean("1", "flag"));
            Assert.Throws<ArgumentException>(() => Parser.ParseBoolean("yes", "flag"));
        }

        [Fact]
        public void PropertyValuesConvertToTheirDataTypes()
        {
            // Deserializes the wire JSON into the service PropertyValue, converts it with toMFType
            // and keeps only its TypedValue, so each assertion checks the conversion for one
            // DataType.
            TypedValue Convert(string json) { return JsonConvert.DeserializeObject<CyviRel.Web.Service.Structs.PropertyValue>(json).toMFType().TypedValue; }

            // For DataType 3, the text "12.5" is parsed into the number 12.5.
            Assert.Equal(12.5, Convert("{\"PropertyDef\":1020,\"TypedValue\":{\"DataType\":3,\"Value\":\"12.5\"}}").Value);
            Assert.Equal(3, Convert("{\"PropertyDef\":1024,\"TypedValue\":{\"DataType\":2,\"Value\":3}}").Value);
            // For DataType 5, a date string becomes a DateTime at midnight.
            Assert.Equal(new DateTime(2026, 12, 15), Convert("{\"PropertyDef\":1021,\"TypedValue\":{\"DataType\":5,\"Value\":\"2026-12-15\"}}").Value);
            // For DataType 9, the ID comes from Lookup.Item.
            Assert.Equal(2, Convert("{\"PropertyDef\":1023,\"TypedValue\":{\"DataType\":9,\"Lookup\":{\"Item\":2}}}").GetLookupID());
            // For DataType 10, each entry of Lookups becomes a lookup in the given order.
            Assert.Equal(new[] { 1, 2 }, Convert("{\"PropertyDef\":44,\"TypedValue\":{\"DataType\":10,\"Lookups\":[{\"Item\":1},{\"Item\":2}]}}").GetValueAsLookups().Select(l => l.Item));
            // With no Value, the result is a NULL typed value and not an error.
            Assert.True(Convert("{\"PropertyDef\":1020,\"TypedValue\":{\"DataType\":3}}").IsNULL());
        }

        [Fact]
        public void SearchParametersBecomeConditions()
        {
            var client = RestObjectJobsTests.LogIn();
            SearchConditions conditions = null, withDeleted = null;
            // Four parameters: a greater-than condition on property 1020, a not-contains condition
            // on a text field, a quick search, and an object type.
            client.Within("p1020>>=100&pt0!*=contract&q=invoice&o=10", context =>
                conditions = new SearchHandler { HttpContext = context, LogicContext = MivaLia.LogicContext.Acquire(context) }.ParseSearchConditions(false));
            // i selects one object by ID, and d=include drops the deleted-objects filter.
            client.Within("i=3&d=include", context =>
                withDeleted = new SearchHandler { HttpContext = context, LogicContext = MivaLia.LogicContext.Acquire(context) }.ParseSearchConditions(false));

            // The four parameters give four conditions, and the deleted filter added at the end
            // makes 5.
            Assert.Equal(5, conditions.Count);
            // SearchConditions is indexed from 1, and the conditions keep the order of the query
            // string, with the deleted filter last.
            SearchCondition amount = conditions[1], title = conditions[2], quick = conditions[3], type = conditions[4], deleted = conditions[5];
            Assert.Equal(MFConditionType.MFConditionTypeGreaterThan, amount.ConditionType);
            Assert.Equal(1020, amount.Expression.DataPropertyValuePropertyDef);
            // The text "100" is stored as the double 100.0.
            Assert.Equal(100.0, amount.TypedValue.Value);
            Assert.Equal(MFConditionType.MFConditionTypeNotContains, title.ConditionType);
            Assert.Equal("contract", title.TypedValue.Value);
            Assert.Equal(MFConditionType.MFConditionTypeContains, quick.ConditionType);
            // q searches any field rather than a named property.
            Assert.Equal(MFExpressionType.MFExpressionTypeAnyField, quick.Expression.Type);
            Assert.Equal(MFStatusType.MFStatusTypeObjectTypeID, type.Expression.DataStatusValueType);
            Assert.Equal(10, type.TypedValue.GetLookupID());
            // Unless asked otherwise, deleted objects are left out.
            Assert.Equal(MFStatusType.MFStatusTypeDeleted, deleted.Expression.DataStatusValueType);
            Assert.Equal(false, deleted.TypedValue.Value);

            // With d=include, the object-ID condition is the only one, so no deleted filter is
            // added.
            Assert.Equal(MFStatusType.MFStatusTypeObjectID, withDeleted.Single().Expression.DataStatusValueType);
            Assert.Equal(3, withDeleted.Single().TypedValue.Value);
        }

        [Fact]
        public void CheckOutScopeChecksInOnCommitAndUndoesOtherwise()
        {
            var client = RestObjectJobsTests.LogIn();
            client.Within("", context =>
            {
                MivaLia.LogicContext logic = MivaLia.LogicContext.Acquire(context);
                var objVer = new ObjVer { Type = 0, ID = 3 };
                // The object starts checked in, so the scope has to check it out itself.
                ObjectVersion before = logic.Vault.ObjectOperations.GetObjectInfo(objVer, true);

                // Inside the scope, ObjectVersion is the checked-out version.
                using (var scope = new CheckOutScope(logic, before))
                {
                    Assert.True(scope.ObjectVersion.ObjectCheckedOutToThisUser);
                    // After Commit, disposal checks the object in as a new version. For example,
                    // if it was version 4 before, it is version 5 after.
                    scope.Commit();
                }
                ObjectVersion committed = logic.Vault.ObjectOperations.GetObjectInfo(objVer, true);
                Assert.False(committed.ObjectCheckedOut);
                Assert.Equal(before.ObjVer.Version + 1, committed.ObjVer.Version);

                // Without Commit, the checked-out copy is still one version ahead, but disposal
                // undoes the check-out and the version stays at committed.
                using (var scope = new CheckOutScope(logic, committed))
                    Assert.Equal(committed.ObjVer.Version + 1, scope.ObjectVersion.ObjVer.Version);
                ObjectVersion rolledBack = logic.Vault.ObjectOperations.GetObjectInfo(objVer, true);
                Assert.False(rolledBack.ObjectCheckedOut);
                Assert.Equal(committed.ObjVer.Version, rolledBack.ObjVer.Version);

                // An object that the user had checked out stays checked out, committed or not.
                ObjectVersion checkedOut = logic.Vault.ObjectOperations.CheckOut(objVer.ObjID);
                // A scope given an object that is already checked out leaves it checked out, even
                // after Commit.
                using (var scope = new CheckOutScope(logic, checkedOut))
                    scope.Commit();
                Assert.True(logic.Vault.ObjectOperations.GetObjectInfo(objVer, true).ObjectCheckedOutToThisUser);
                // Puts the object back to checked in, so later steps and tests find it as they
                // expect.
                logic.Vault.ObjectOperations.UndoCheckout(checkedOut.ObjVer);
            });
        }
    }
}
