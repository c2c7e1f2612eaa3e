// Part of the stand-in for the service's server (see StandInServer.cs): symbol lists.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;

namespace StandIn
{
    /// <summary>One of an account's symbol lists, with the symbols as they were sent.</summary>
    public class StoredList
    {
        public string Name = "";
        public readonly List<string> Symbols = new List<string>();

        /// <summary>A symbol as lists compare them: trimmed, upper case.</summary>
        public static string Normal(string symbol)
        {
            return (symbol ?? "").Trim().ToUpperInvariant();
        }

        public bool Contains(string symbol)
        {
            return Symbols.Any(s => Normal(s) == Normal(symbol));
        }
    }

    /// <summary>An account's symbol lists by id.</summary>
    public class SymbolListStore
    {
        public readonly SortedDictionary<int, StoredList> Lists = new SortedDictionary<int, StoredList>();
    }

    /// <summary>get_list_of_lists, update_list and delete_all_lists over the account's lists.</summary>
    public partial class StandInServer
    {
        private static SymbolListStore ListsOf(Account account)
        {
            return account.State<SymbolListStore>("symbol_lists");
        }

        [Command("get_list_of_lists")]
        private void GetListOfLists(Request request)
        {
            var store = ListsOf(request.Client.Account);
            bool negative = request["allow_negative_list_ids"] == "1";
            var reply = new StringBuilder("<API><LISTS>");
            lock (store)
                foreach (var pair in store.Lists.Where(pair => negative || pair.Key >= 0))
                    reply.Append("<L ID=\"" + pair.Key + "\" NAME=\"" + SecurityElement.Escape(pair.Value.Name) + "\"/>");
            request.Reply(reply.Append("</LISTS></API>").ToString());
        }

        [Command("update_list")]
        private void UpdateList(Request request)
        {
            var store = ListsOf(request.Client.Account);
            int id = request.Int("id", 0);
            var reply = new StringBuilder("<API>");
            lock (store)
            {
                if (request["delete_list"] == "1")
                {
                    store.Lists.Remove(id);
                    request.Reply("<API><LIST ID=\"" + id + "\" DELETED=\"1\"/></API>");
                    return;
                }
                if (!store.Lists.TryGetValue(id, out StoredList list))
                    store.Lists[id] = list = new StoredList();
                if (null != request["name"])
                    list.Name = request["name"];
                if (request["delete_all"] == "1")
                    list.Symbols.Clear();
                foreach (string symbol in Lines(request["add"]))
                    if (!list.Contains(symbol))
                        list.Symbols.Add(symbol);
                foreach (string symbol in Lines(request["delete"]))
                    list.Symbols.RemoveAll(s => StoredList.Normal(s) == StoredList.Normal(symbol));
                reply.Append("<LIST ID=\"" + id + "\" NAME=\"" + SecurityElement.Escape(list.Name) + "\" COUNT=\"" + list.Symbols.Count + "\"/>");
                if (request["request_list"] == "1")
                {
                    reply.Append("<SYMBOLS>");
                    foreach (string symbol in list.Symbols)
                        reply.Append("<S NAME=\"" + SecurityElement.Escape(symbol) + "\"/>");
                    reply.Append("</SYMBOLS>");
                }
            }
            request.Reply(reply.Append("</API>").ToString());
        }

        [Command("delete_all_lists")]
        private void DeleteAllLists(Request request)
        {
            var store = ListsOf(request.Client.Account);
            int count;
            lock (store)
            {
                count = store.Lists.Count;
                store.Lists.Clear();
            }
            request.Reply("<API><LISTS DELETED=\"" + count + "\"/></API>");
        }

        /// <summary>The non-blank lines of a newline-separated value, as they were sent.</summary>
        private static IEnumerable<string> Lines(string text)
        {
            return (text ?? "").Split('\n').Where(line => line.Trim() != "");
        }
    }
}
