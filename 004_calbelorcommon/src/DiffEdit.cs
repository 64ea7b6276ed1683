/*
 * Computes the changes that turn one list of key/value tuples into another, keyed by Item1, which
 * must be unique within each list. The constructor does all the work and stores three results that
 * the getters hand back: tuples to insert, keys to delete and, when updates are allowed, tuples
 * whose key stays but whose Item2 changes. Tuples found unchanged in both lists are dropped first.
 * Without updates, a changed value comes out as a delete of the old key plus an insert of the new
 * tuple.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace calbelor.common
{
    // tuple版差分
    // from to から insert / delete / update を計算
    // [notes] 条件
    //   CanUpdateが true の場合
    //     from が 1対1 の場合
    //         item1=key としてitem1が一致するものはupdateとする
    //     from が複数ある場合
    //       いったんfromの中でキーが重複しているものは
    //        fromからfromの重複分を減らして、最後にupdateに追加する
    //   上記以外は交差比較してinsertとdeleteしか行わない
    //    よってw順番が必要な場合、deleteして追加し直しで行う事
    public sealed class DiffEdit<T1,T2>
    {
        private bool __canUpdate;
        private List<Tuple<T1, T2>> __from = new List<Tuple<T1,T2>>();
        private List<Tuple<T1, T2>> __to = new List<Tuple<T1,T2>>();
        private List<Tuple<T1, T2>> __upds = new List<Tuple<T1, T2>>();

        public DiffEdit(
            IEnumerable<Tuple<T1,T2>> from,
            IEnumerable<Tuple<T1, T2>> to,
            bool CanUpdate)
        {
            __canUpdate = CanUpdate;

            List<Tuple<T1, T2>> __tmp_from = new List<Tuple<T1, T2>>();
            List<Tuple<T1, T2>> __tmp_to= new List<Tuple<T1, T2>>();
            List<Tuple<T1, T2>> __tmp_upd = new List<Tuple<T1, T2>>();

            // Counts each whole tuple across both lists using Tuple's structural equality on both
            // items; a count of 2 means the same tuple is in from and to, so nothing needs to
            // change for it.
            Dictionary<Tuple<T1, T2>, int> eqs = new Dictionary<Tuple<T1, T2>, int>();
            Dictionary<T1,int> dups_t1 = new Dictionary<T1, int>();
            Dictionary<T1, bool> uniq_t1_from = new Dictionary<T1, bool>();
            Dictionary<T1, bool> uniq_t1_to = new Dictionary<T1, bool>();

            foreach ( Tuple<T1,T2> f in from )
            {
                __tmp_from.Add(f);
                eqs.Add(f, 1);
                if ( uniq_t1_from.ContainsKey(f.Item1) )
                {
                    throw new Exception("fromのT1がユニークになっていません");
                }
                uniq_t1_from.Add(f.Item1, true);
            }
            foreach ( Tuple<T1, T2> t in to )
            {
                __tmp_to.Add(t);
                if ( uniq_t1_to.ContainsKey(t.Item1) )
                {
                    throw new Exception("toのT1がユニークになっていません");
                }
                uniq_t1_to.Add(t.Item1, true);

                if ( eqs.ContainsKey(t) )
                {
                    eqs[t] = eqs[t] + 1;
                }
                else
                {
                    eqs.Add(t, 1);
                }

            }
            // 最終算出からはずす
            // toの個数分から算出する
            var dups = eqs.Where(x=>x.Value>1)
                          .ToDictionary(k=>k.Key,v=>1);


            // Example: from (1,a),(2,b),(3,c) and to (1,a),(2,x),(4,d) leave from (2,b),(3,c) and
            // to (2,x),(4,d) after these two filters.
            __tmp_from = __tmp_from.Where(x => !dups.ContainsKey(x)).ToList();
            __tmp_to = __tmp_to.Where(x=>!dups.ContainsKey(x)).ToList();

            if ( __canUpdate )
            {
                foreach ( var r in __tmp_from)
                {
                    dups_t1.Add(r.Item1, 1);
                }
                // Counts keys over the leftover from plus the whole of to. From keys are unique
                // and unchanged tuples are already gone, so a count above 1 means the key is in
                // from and appears in to with a different Item2; in the example key 2 counts 2 and
                // keys 1, 3 and 4 count 1.
                foreach ( var r in to)
                {
                    if ( dups_t1.ContainsKey(r.Item1) )
                    {
                        dups_t1[r.Item1] = dups_t1[r.Item1] + 1;
                    }
                    else
                    {
                        dups_t1.Add(r.Item1, 1);
                    }
                }
                // t1だけで比較して、t2をupd対象にする
                var upd_keys = dups_t1.Where(x => x.Value > 1)
                                .ToDictionary(k => k.Key, v => 1);

                foreach ( T1 dup_t1 in upd_keys.Keys )
                {
                    // The new Item2 is taken from to; First finds it because only exact matches
                    // were filtered out of __tmp_to, which in the example gives update (2,x).
                    T2 t2 = __tmp_to.First(x => x.Item1.Equals(dup_t1)).Item2;
                    __tmp_upd.Add(new Tuple<T1,T2>(dup_t1,t2));
                }

                // insert/delete対象から漂わせる
                __tmp_from = __tmp_from.Where(x => !upd_keys.ContainsKey(x.Item1)).ToList();
                // Updated keys leave both sides, so the example ends with insert (4,d), delete 3
                // and update (2,x); with CanUpdate false it gives inserts (2,x),(4,d) and deletes
                // 2 and 3.
                __tmp_to = __tmp_to.Where(x => !upd_keys.ContainsKey(x.Item1)).ToList();
            }

            __from = __tmp_from;
            __to = __tmp_to;
            __upds = __tmp_upd;
        }

        public List<Tuple<T1,T2>> GetInserts()
        {
            // The stored lists are returned as they are, not copied, so a caller that changes them
            // alters what later calls return.
            return __to;
        }

        public List<T1> GetDeletes()
        {
            return __from.Select(x=>x.Item1).ToList();
        }

        public List<Tuple<T1,T2>> GetUpdates()
        {
            return __upds;
        }

    }
}
