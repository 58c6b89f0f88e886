/*
 * Checks the property store that isrObject subclasses use, where typed values are kept per entity
 * in ID_VALUE rows under a parent column. Values are saved, read back by property code, updated in
 * place, closed by saving null and cloned to another entity. A minimal Entity subclass supplies
 * the parent column and an id. AddProperty seeds a property definition that is valid now, and
 * ValueRows counts the rows of one entity and property. The last test drives isrValue directly to
 * insert, load and update a single row.
 */
using System;
using System.Data;
using Xunit;

namespace cz.belletix.ISRCorporateBase.Tests
{
    public class PropertyStoreTests : HostTest
    {
        /// <summary>A document-like entity: its properties hang on ID_VALUE.IDDOCUMENT.</summary>
        private class Entity : isrObject
        {
            /// <summary>
            /// Load and Save only set or return the id, so only the base class's property methods
            /// are under test.
            /// </summary>
            public Entity(db.DBLib aDb, long aId) : base(aDb) { mID = aId; }
            /// <summary>
            /// Names the ID_VALUE column that ties values to this entity, which the base class's
            /// own-property methods use.
            /// </summary>
            protected override string MyEntityColumn() { return "IDDOCUMENT"; }
            public override bool Load(long aId) { mID = aId; return true; }
            public override long Save() { return mID; }
            /// <summary>
            /// Expose the protected static reader and clone helper to the tests.
            /// </summary>
            public static object Get(db.DBLib aDb, long aId, string aCode, string aType) { return GetProperty(aDb, "IDDOCUMENT", aId, aCode, aType); }
            public void CloneFrom(long aId) { CloneMyAllProperties(aId); }
        }

        private string AddProperty()
        {
            string lCode = "P" + NewId();
            // Starting a day back keeps the property valid now; VALIDTO is the library's maximum
            // date.
            Sql("INSERT INTO ID_PROPERTY (IDPROPERTY, CODE, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3)", NewId(), lCode, DateTime.Now.AddDays(-1), Lib.sMaxDate);
            return lCode;
        }

        private int ValueRows(long aIdDocument, string aCode)
        {
            // Counts every row, valid or closed, so a closed row still counts.
            return (int)Db.GetLongResult("SELECT COUNT(1) FROM ID_VALUE V JOIN ID_PROPERTY P ON P.IDPROPERTY = V.IDPROPERTY WHERE V.IDDOCUMENT = " + aIdDocument + " AND P.CODE = '" + aCode + "'", null);
        }

        [Fact]
        public void PropertiesAreSavedReadClosedAndCloned()
        {
            string lAmount = AddProperty(), lDate = AddProperty(), lFlag = AddProperty();
            Entity lEntity = new Entity(Db, NewId());
            lEntity.SaveProperty(lAmount, 1234.5m, isrObject.PROPERTYVALUETYPE_DECIMAL);
            lEntity.SaveProperty(lDate, new DateTime(2026, 1, 31), isrObject.PROPERTYVALUETYPE_DATE);
            lEntity.SaveProperty(lFlag, "Y", isrObject.PROPERTYVALUETYPE_BOOLCHAR);

            Assert.Equal(1234.5m, lEntity.GetMyProperty(lAmount, isrObject.PROPERTYVALUETYPE_DECIMAL));
            Assert.Equal(new DateTime(2026, 1, 31), lEntity.GetMyProperty(lDate, isrObject.PROPERTYVALUETYPE_DATE));
            Assert.Equal("Y", Entity.Get(Db, lEntity.ID, lFlag, isrObject.PROPERTYVALUETYPE_BOOLCHAR));
            // Asking with an unknown value type name gives null instead of the stored decimal.
            Assert.Null(lEntity.GetMyProperty(lAmount, "UNKNOWN"));

            // A second save updates the valid row in place.
            lEntity.SaveProperty(lAmount, 99m, isrObject.PROPERTYVALUETYPE_DECIMAL);
            Assert.Equal(99m, lEntity.GetMyProperty(lAmount, isrObject.PROPERTYVALUETYPE_DECIMAL));
            Assert.Equal(1, ValueRows(lEntity.ID, lAmount));

            Entity lCopy = new Entity(Db, NewId());
            // Cloning copies the current value, 99, to the new entity.
            lCopy.CloneFrom(lEntity.ID);
            Assert.Equal(99m, Entity.Get(Db, lCopy.ID, lAmount, isrObject.PROPERTYVALUETYPE_DECIMAL));

            // Null ends the valid row and keeps it as history.
            lEntity.SaveProperty(lAmount, null, isrObject.PROPERTYVALUETYPE_DECIMAL);
            Assert.Null(lEntity.GetMyProperty(lAmount, isrObject.PROPERTYVALUETYPE_DECIMAL));
            Assert.Null(Entity.Get(Db, lEntity.ID, lAmount, isrObject.PROPERTYVALUETYPE_DECIMAL));
            // The closed row is still counted.
            Assert.Equal(1, ValueRows(lEntity.ID, lAmount));
            // Closing the source's value leaves the copy's own row untouched.
            Assert.Equal(99m, Entity.Get(Db, lCopy.ID, lAmount, isrObject.PROPERTYVALUETYPE_DECIMAL));
        }

        [Fact]
        public void LongTextGoesThroughTheClobPath()
        {
            string lText = AddProperty();
            Entity lEntity = new Entity(Db, NewId());
            // 9000 characters plus a trailing marker, so a cut-off value would fail the equality
            // check.
            string lLong = new string('ž', 9000) + "end";
            lEntity.SaveClobProperty(lText, lLong, isrObject.PROPERTYVALUETYPE_TEXT);
            Assert.Equal(lLong, lEntity.GetMyProperty(lText, isrObject.PROPERTYVALUETYPE_TEXT));

            lEntity.SaveClobProperty(lText, "short", isrObject.PROPERTYVALUETYPE_TEXT);
            Assert.Equal("short", Entity.Get(Db, lEntity.ID, lText, isrObject.PROPERTYVALUETYPE_TEXT));
            // Saving a short text over the long one reuses the same row.
            Assert.Equal(1, ValueRows(lEntity.ID, lText));

            lEntity.SaveClobProperty(lText, null, isrObject.PROPERTYVALUETYPE_TEXT);
            Assert.Null(Entity.Get(Db, lEntity.ID, lText, isrObject.PROPERTYVALUETYPE_TEXT));
            // The clob path rejects the string value type with an exception.
            Assert.Throws<Exception>(() => lEntity.SaveClobProperty(lText, "x", isrObject.PROPERTYVALUETYPE_STRING));
        }

        [Fact]
        public void ValueRowIsInsertedLoadedAndUpdated()
        {
            string lCode = AddProperty();
            long lIdDocument = NewId();
            isrValue lValue = new isrValue(Db);
            // The row needs a property, given here by its code, and a parent id before Save.
            lValue.SetIdProperty(lCode);
            lValue.IdDocument = lIdDocument;
            lValue.DR.STRINGVALUE = "první";
            long lId = lValue.Save();
            Assert.True(lId > 0, "save failed");
            // Setting IdDocument makes the parent type read IDDOCUMENT.
            Assert.Equal("IDDOCUMENT", lValue.ParentObjectType);

            isrValue lLoaded = new isrValue(Db);
            // Loading by parent id, property code and parent type finds the same row.
            Assert.True(lLoaded.Load(lIdDocument, lCode, isrValue.DocumentObjectType));
            Assert.Equal(lId, lLoaded.ID);
            Assert.Equal("první", lLoaded.DR.STRINGVALUE);
            Assert.Equal(lIdDocument, lLoaded.IdParentObject);

            lLoaded.DR.STRINGVALUE = "druhá";
            // Save(true) on a loaded row updates it and returns its id.
            Assert.Equal(lId, lLoaded.Save(true));
            isrValue lById = new isrValue(Db, lId);
            Assert.True(lById.IsLoaded);
            Assert.Equal("druhá", lById.DR.STRINGVALUE);
            Assert.False(lById.DR.IsVALIDTONull());

            // The same id read as a document item finds nothing, while an unknown parent type
            // throws.
            Assert.False(new isrValue(Db).Load(lIdDocument, lCode, isrValue.DocumentItemObjectType));
            Assert.Throws<Exception>(() => new isrValue(Db).Load(lIdDocument, lCode, "FOLDER"));
            // With no parent the insert fails and the error comes back as the id.
            isrValue lOrphan = new isrValue(Db);
            lOrphan.SetIdProperty(lCode);
            Assert.Equal(-1001L, lOrphan.Save(true));
        }
    }
}
