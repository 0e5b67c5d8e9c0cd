/*
 * Checks that a failed database query is logged exactly once, with the query text in the event's
 * long message. A fresh RCEventBuffer is set before each call, so the single event found comes
 * from that call alone.
 */
using System.Collections.Generic;
using ixvobex;
using Xunit;

namespace ixvobex.Tests
{
    public partial class DataTests
    {
        [Fact]
        public void QueryFailure_IsLoggedOnceWithItsQuery()
        {
            PsDb c = Connect();
            TrGlobal.ebuffer = new RCEventBuffer();
            RexDbQueryException ex = Assert.Throws<RexDbQueryException>(() => c.do_scalar_query_int("SELECT COUNT(*) FROM no_such_table"));

            Assert.StartsWith("Ошибка выполнения запроса к БД: ", ex.Message);
            REvent evt = Assert.Single(TakeBufferedEvents());
            Assert.StartsWith("Ошибка выполнения: Ошибка выполнения sql запроса", evt.get_short_message());
            Assert.Contains("Текст запроса: SELECT COUNT(*) FROM no_such_table", evt.get_long_message());
        }

        [Fact]
        public void QueryWithoutConnection_IsLoggedOnce()
        {
            PsDb c = Connect();
            // Disconnecting first makes the query fail for lack of a connection, which throws
            // RexDbException rather than RexDbQueryException.
            c.disconnect();
            TrGlobal.ebuffer = new RCEventBuffer();
            Assert.Throws<RexDbException>(() => c.do_scalar_query_int("SELECT 1"));

            REvent evt = Assert.Single(TakeBufferedEvents());
            Assert.Contains("Текст запроса: SELECT 1", evt.get_long_message());
        }
    }
}
