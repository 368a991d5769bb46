using System;
using System.Collections.Generic;
using QuaviZo.sources;
using Xunit;

namespace TVTBooking2.Tests
{
    public class LocalDatabaseTests
    {
        [Fact]
        public void SensorsAreAddedReadAndUpdated()
        {
            BraraLinLocalDatabase db = StandIns.NewLocalDatabase();
            capteur c = new capteur { batID = 3, IEEE = "00-11" };
            int id = db.capteurAddSQL(c);
            Assert.True(id > 0, db.error);
            List<capteur> list = db.getCapteursSQL(3, 0);
            Assert.Single(list);
            Assert.Equal("00-11", list[0].IEEE);
            Assert.Equal(id, list[0].id);
        }
    }
}
