/*
 * Wraps one LiteDB database file behind generic insert, update, delete, query and count calls,
 * each acting on the collection LiteDB derives from the entity type T. The constructor opens the
 * file in shared mode with the given password and then runs the migration step, so every method
 * assumes the database is already open. The transaction methods act on the same database object,
 * so a caller can group several writes between BeginTransaction and Commit or Rollback. Dispose
 * closes the file, and no other method may be called afterwards.
 */
using LiteDB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace MIROVIA.BrareNor.SystemInformation.DbAccess
{
    public class LiteDbManager : IDisposable
    {

        /// <summary>
        /// Single database handle used by every method; Dispose sets it to null, after which any
        /// further call fails with a null reference.
        /// </summary>
        LiteDatabase _db;

        public LiteDbManager(string dbfilePath , string password)
        {
            // Shared mode lets several processes or instances open the same file, with LiteDB
            // opening and closing it around each operation; the password encrypts the file.
            ConnectionString cs = new ConnectionString($"Filename={dbfilePath};")
            {
                Connection = ConnectionType.Shared,
                Password = password
            };

            _db = new LiteDatabase(cs);

            // Runs once per instance, right after the database is opened and before any caller can
            // use it.
            Migrations();
        }

        /// <summary>
        /// トランザクションを開始する。
        /// </summary>
        /// <returns>処理が成功したかどうか。</returns>
        public bool BeginTransaction() => _db.BeginTrans();

        /// <summary>
        /// トランザクションをコミットして終了する。
        /// </summary>
        /// <returns>処理が成功したかどうか。</returns>
        public bool Commit() => _db.Commit();

        /// <summary>
        /// トランザクションをロールバックする。
        /// </summary>
        /// <returns>処理が成功したかどうか。</returns>
        public bool Rollback() => _db.Rollback();

        /// <summary>
        /// 新しいIDエントリを追加する。
        /// </summary>
        /// <param name="entry">挿入するオブジェクト。</param>
        /// <returns>挿入したエントリのID。</returns>
        public object Insert<T>(T entry)
        {
            try
            {
                // GetCollection with no name uses the type's name, so all instances of T share one
                // collection; RawValue unwraps the returned BsonValue id, for example an
                // auto-assigned int for an int Id property.
                return _db.GetCollection<T>().Insert(entry).RawValue;
            }
            catch
            {
                // A bare rethrow keeps the original exception and stack trace, so callers see
                // LiteDB's errors unchanged; every method below follows the same pattern.
                throw;
            }
        }

        /// <summary>
        /// 新しいIDエントリのリストを追加する。
        /// </summary>
        /// <param name="entries">挿入するオブジェクトのリスト。</param>
        /// <returns>挿入された行数。</returns>
        public int InsertList<T>(IEnumerable<T> entries)
        {
            try
            {
                return _db.GetCollection<T>().Insert(entries);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// オブジェクトを更新する。
        /// </summary>
        /// <param name="updateObj">更新するオブジェクト。</param>
        /// <returns>処理が成功したかどうか。</returns>
        public bool Update<T>(T updateObj)
        {
            try
            {
                return _db.GetCollection<T>().Update(updateObj);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// オブジェクトのリストを更新する。
        /// </summary>
        /// <param name="updateObj">更新するオブジェクトのリスト。</param>
        /// <returns>テーブルに更新リストのIDをもつオブジェクトの数。</returns>
        public int UpdateList<T>(IList<T> updateObj)
        {
            try
            {
                // Objects whose id is not in the collection are not inserted; they only lower the
                // returned count.
                return _db.GetCollection<T>().Update(updateObj);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// IDをもとにオブジェクトを削除する。
        /// </summary>
        /// <param name="id">削除するオブジェクトのID。</param>
        /// <returns>処理が成功したかどうか。</returns>
        public bool Delete<T>(object id)
        {
            try
            {
                var collection = _db.GetCollection<T>();

                var ret = false;

                // LiteDB ids are BsonValue, so each supported CLR type is converted explicitly;
                // for example a boxed 5L takes the long branch, while a boxed (short)5 or a Guid
                // reaches the default branch and throws.
                switch (id)
                {
                    case string s:
                        ret = collection.Delete(s);
                        break;
                    case int i:
                        ret = collection.Delete(i);
                        break;
                    case long l:
                        ret = collection.Delete(l);
                        break;
                    default:
                        throw new ArgumentException("ID must be of type string or int or long.", nameof(id));
                }

                return ret;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 定義した条件式が当てはまるオブジェクトを削除する。
        /// </summary>
        /// <param name="lambda">判定式</param>
        /// <returns>削除した数</returns>
        public int DeleteMany<T>(Expression<Func<T, bool>> lambda)
        {
            try
            {
                var collection = _db.GetCollection<T>();

                return collection.DeleteMany(lambda);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 指定したテーブルのオブジェクトを全て削除する。
        /// </summary>
        /// <returns>削除した数。</returns>
        public int DeleteAll<T>()
        {
            try
            {
                // Clears only T's collection; other collections in the same file stay untouched.
                return _db.GetCollection<T>().DeleteAll();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 指定した条件式を満たす、指定したテーブルのオブジェクトを全て返す。
        /// </summary>
        /// <returns>指定したテーブル内のオブジェクト。</returns>
        public IEnumerable<T> Find<T>(Expression<Func<T, bool>> lambda)
        {
            try
            {
                return _db.GetCollection<T>().Find(lambda);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 指定した条件式を満たす、指定したテーブルのオブジェクトを1件返す。
        /// </summary>
        /// <returns>指定したテーブル内のオブジェクト。</returns>
        public T FindOne<T>(Expression<Func<T, bool>> lambda)
        {
            try
            {
                // Returns default(T), which is null for a class type, when no document matches.
                return _db.GetCollection<T>().FindOne(lambda);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 指定したテーブルのオブジェクトを全て返す。
        /// </summary>
        /// <returns>指定したテーブル内のオブジェクト。</returns>
        public IEnumerable<T> FindAll<T>()
        {
            try
            {
                // An unfiltered query over the whole collection; an empty collection yields an
                // empty sequence.
                return _db.GetCollection<T>().Query().ToEnumerable();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 指定した条件式が当てはまるオブジェクトの数を返す。
        /// </summary>
        /// <returns>オブジェクトの数。</returns>
        public long Count<T>(Expression<Func<T, bool>> lambda)
        {
            try
            {
                // Counts with a long, so very large collections cannot overflow the result.
                return _db.GetCollection<T>().LongCount(lambda);
            }
            catch
            {
                throw;
            }
        }



        public void Dispose()
        {
            // The null check and reset make repeated Dispose calls harmless.
            if (_db != null)
            {
                _db.Dispose();
                _db = null;
            }
        }

        /// <summary>
        /// データベースの移行作業を行う
        /// </summary>
        private void Migrations()
        {
        }

    }
}
