/*
 * Keeps outgoing payloads in a local SQLite file, keyed by PIREP id and kind, so they outlast a
 * restart and are handed out in insertion order. A caller enqueues a payload, peeks a batch oldest
 * first, then either acks the batch, which deletes it in one transaction, or dead-letters a single
 * item, which moves it to dead_letter. A separate flight table holds one JSON state row per PIREP
 * for crash recovery. All public methods share one connection and run under one lock.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace GalsaVan.Core.Queue
{
    /// <summary>
    /// Ack and DeadLetter find rows only by Seq; PirepId and Kind are carried along for the
    /// dead_letter copy.
    /// </summary>
    public sealed record OutboxItem(long Seq, string PirepId, OutboxKind Kind, string Payload);

    /// <summary>
    /// Local SQLite queue. Writes are done immediately after capture — a client crash or network
    /// outage can't lose the flight.
    /// </summary>
    public sealed class Outbox : IDisposable
    {
        private readonly SqliteConnection _db;
        /// <summary>
        /// Every public method takes this lock, so commands from different threads never run on the
        /// shared connection at the same time.
        /// </summary>
        private readonly object _lock = new();

        public Outbox(string path)
        {
            // With pooling off, Dispose really closes the database file instead of returning the
            // connection to a pool.
            _db = new SqliteConnection(new SqliteConnectionStringBuilder
                { DataSource = path, Pooling = false }.ToString());
            _db.Open();
            // In WAL mode with synchronous=NORMAL, committed rows survive an application crash,
            // but the last commits can be lost on power failure.
            Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;");
            // IF NOT EXISTS keeps rows already queued when an existing file is reopened.
            // AUTOINCREMENT never reuses a seq after deletes, so ordering by seq gives insertion
            // order. The index matches Peek's filter and sort.
            Exec(@"CREATE TABLE IF NOT EXISTS outbox (
  seq      INTEGER PRIMARY KEY AUTOINCREMENT,
  pirep_id TEXT NOT NULL,
  kind     INTEGER NOT NULL,
  payload  TEXT NOT NULL,
  queued_at TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%SZ','now'))
);
CREATE INDEX IF NOT EXISTS ix_outbox ON outbox(pirep_id, kind, seq);
CREATE TABLE IF NOT EXISTS dead_letter (
  seq      INTEGER PRIMARY KEY,
  pirep_id TEXT NOT NULL,
  kind     INTEGER NOT NULL,
  payload  TEXT NOT NULL,
  reason   TEXT NOT NULL,
  failed_at TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%SZ','now'))
);
CREATE TABLE IF NOT EXISTS flight (
  pirep_id TEXT PRIMARY KEY,
  state    TEXT NOT NULL,
  active   INTEGER NOT NULL DEFAULT 1,
  updated_at TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%SZ','now'))
);");
        }

        public void Enqueue(string pirepId, OutboxKind kind, string payload)
        {
            lock (_lock)
            {
                using var c = _db.CreateCommand();
                c.CommandText = "INSERT INTO outbox (pirep_id, kind, payload) VALUES ($p, $k, $v)";
                c.Parameters.AddWithValue("$p", pirepId);
                c.Parameters.AddWithValue("$k", (int)kind);
                c.Parameters.AddWithValue("$v", payload);
                // This runs outside any explicit transaction, so each row is committed as soon as
                // it is enqueued.
                c.ExecuteNonQuery();
            }
        }

        /// <summary>Oldest items first (FIFO — ordering must be identical on the server side).</summary>
        public IReadOnlyList<OutboxItem> Peek(string pirepId, OutboxKind kind, int max)
        {
            lock (_lock)
            {
                using var c = _db.CreateCommand();
                // A max of 0 returns an empty list. A negative LIMIT means no limit in SQLite.
                c.CommandText = "SELECT seq, payload FROM outbox WHERE pirep_id=$p AND kind=$k ORDER BY seq LIMIT $n";
                c.Parameters.AddWithValue("$p", pirepId);
                c.Parameters.AddWithValue("$k", (int)kind);
                c.Parameters.AddWithValue("$n", max);
                using var r = c.ExecuteReader();
                var list = new List<OutboxItem>();
                while (r.Read()) list.Add(new OutboxItem(r.GetInt64(0), pirepId, kind, r.GetString(1)));
                return list;
            }
        }

        public int Count(string pirepId, OutboxKind? kind = null)
        {
            lock (_lock)
            {
                using var c = _db.CreateCommand();
                // A null kind counts the PIREP's rows of every kind.
                c.CommandText = kind == null
                    ? "SELECT COUNT(*) FROM outbox WHERE pirep_id=$p"
                    : "SELECT COUNT(*) FROM outbox WHERE pirep_id=$p AND kind=$k";
                c.Parameters.AddWithValue("$p", pirepId);
                if (kind != null) c.Parameters.AddWithValue("$k", (int)kind);
                // COUNT comes back as a 64-bit integer, so it is converted.
                return Convert.ToInt32(c.ExecuteScalar());
            }
        }

        /// <summary>Server acknowledged → remove.</summary>
        public void Ack(IEnumerable<OutboxItem> items)
        {
            lock (_lock)
            {
                // The whole batch is removed or none of it is. A seq that is already gone matches
                // no row and raises no error.
                using var tx = _db.BeginTransaction();
                using var c = _db.CreateCommand();
                c.Transaction = tx;
                c.CommandText = "DELETE FROM outbox WHERE seq=$s";
                var p = c.Parameters.Add("$s", SqliteType.Integer);
                foreach (var it in items)
                {
                    p.Value = it.Seq;
                    c.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        /// <summary>4xx (permanent) refusal — move to dead_letter, never retry.</summary>
        public void DeadLetter(OutboxItem item, string reason)
        {
            lock (_lock)
            {
                using var tx = _db.BeginTransaction();
                using var c = _db.CreateCommand();
                c.Transaction = tx;
                // Both statements share one transaction, so an item is never in both tables or in
                // neither. OR REPLACE means dead-lettering the same seq again overwrites the
                // stored reason.
                c.CommandText = @"INSERT OR REPLACE INTO dead_letter (seq, pirep_id, kind, payload, reason) VALUES ($s, $p, $k, $v, $r);
DELETE FROM outbox WHERE seq=$s;";
                c.Parameters.AddWithValue("$s", item.Seq);
                c.Parameters.AddWithValue("$p", item.PirepId);
                c.Parameters.AddWithValue("$k", (int)item.Kind);
                c.Parameters.AddWithValue("$v", item.Payload);
                c.Parameters.AddWithValue("$r", reason);
                c.ExecuteNonQuery();
                tx.Commit();
            }
        }

        /// <summary>
        /// Nothing in this class deletes dead_letter rows, so this count only grows for a PIREP.
        /// </summary>
        public int DeadLetterCount(string pirepId)
        {
            lock (_lock)
            {
                using var c = _db.CreateCommand();
                c.CommandText = "SELECT COUNT(*) FROM dead_letter WHERE pirep_id=$p";
                c.Parameters.AddWithValue("$p", pirepId);
                return Convert.ToInt32(c.ExecuteScalar());
            }
        }

        /// <summary>Scraps all locally queued items for the PIREP.</summary>
        public void Purge(string pirepId)
        {
            lock (_lock)
            {
                using var c = _db.CreateCommand();
                // Only outbox rows are removed; the PIREP's dead_letter and flight rows stay.
                c.CommandText = "DELETE FROM outbox WHERE pirep_id=$p";
                c.Parameters.AddWithValue("$p", pirepId);
                c.ExecuteNonQuery();
            }
        }

        // ---- flight state persistence (crash recovery) ----

        public void SaveFlight(string pirepId, string stateJson, bool active = true)
        {
            lock (_lock)
            {
                using var c = _db.CreateCommand();
                // The first save inserts a row with the default timestamp. Later saves replace
                // state and active and refresh updated_at.
                c.CommandText = @"INSERT INTO flight (pirep_id, state, active) VALUES ($p, $s, $a)
ON CONFLICT(pirep_id) DO UPDATE SET state=$s, active=$a, updated_at=strftime('%Y-%m-%dT%H:%M:%SZ','now')";
                c.Parameters.AddWithValue("$p", pirepId);
                c.Parameters.AddWithValue("$s", stateJson);
                c.Parameters.AddWithValue("$a", active ? 1 : 0);
                c.ExecuteNonQuery();
            }
        }

        public (string pirepId, string stateJson)? ActiveFlight()
        {
            lock (_lock)
            {
                using var c = _db.CreateCommand();
                // Timestamps use a fixed-width UTC text form, so sorting the strings sorts by
                // time. Saves made within the same second tie. Rows saved with active=false never
                // match.
                c.CommandText = "SELECT pirep_id, state FROM flight WHERE active=1 ORDER BY updated_at DESC LIMIT 1";
                using var r = c.ExecuteReader();
                return r.Read() ? (r.GetString(0), r.GetString(1)) : null;
            }
        }

        /// <summary>
        /// This takes no lock because only the constructor calls it, before the instance can be
        /// shared.
        /// </summary>
        private void Exec(string sql)
        {
            using var c = _db.CreateCommand();
            c.CommandText = sql;
            c.ExecuteNonQuery();
        }

        public void Dispose() => _db.Dispose();
    }
}
