/*
 * Turns enum types that describe workflows into step catalogues and publishes them in four places:
 * the static TackTimeDescriptions map, the static TackTimeLanuages name tables, the shared-memory
 * "tacktime" JSON block and the repository. Callers chain WorkFlow<TEnum> for each enum,
 * optionally with a sequence suffix so one enum can be registered under several keys, and then
 * call Register, which reads the enums by reflection. A workflow key is the enum type name
 * followed by the sequence, and a step key adds a dash and the step's integer value. Refresh lets
 * code that never called Register fill TackTimeDescriptions from the shared block.
 */
using Garretor.Dispenser.TackTimes.Entities;
using Garretor.Repositories;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garretor.Dispenser.TackTimes.Collector
{
    /// <summary>
    /// 节拍头registry
    /// </summary>
    public class TackTimeHeader : ITackTimeHeader
    {
        private IRepository TackRepository
        {
            get; set;
        }
        public TackTimeHeader(IRepository TackRepository)
        {
            this.TackRepository = TackRepository;
        }
        /// <summary>
        /// Step names per workflow key, mapping each enum value to its member name; Register
        /// replaces a key's whole map, while Refresh only adds keys not yet present.
        /// </summary>
        public static ConcurrentDictionary<string, ConcurrentDictionary<int, string>> TackTimeDescriptions { get; set; } = new ConcurrentDictionary<string, ConcurrentDictionary<int, string>>();
        /// <summary>
        /// Per language code, a table from workflow key or step key to a (name, description) pair;
        /// workflow-level entries carry an empty description.
        /// </summary>
        public static Dictionary<string, Dictionary<string, (string, string)>> TackTimeLanuages { get; set; } = new Dictionary<string, Dictionary<string, (string,string)>>();

        /// <summary>
        /// Queued (enum type, sequence) pairs; nothing is read from them until Register.
        /// </summary>
        private List<(Type, string)> WorkFlows = new List<(Type, string)>();
        public ITackTimeHeader WorkFlow<TEnum>(string sequence = "") where TEnum : System.Enum
        {
            WorkFlows.Add((typeof(TEnum), sequence));
            return this;
        }

        /// <summary>
        /// Runs in four stages: reflect every queued enum into name tables and a per-key list of
        /// TackTimeDecs, add catalogues already in shared memory for keys not built here, write the
        /// merged catalogue back to shared memory, then replace the repository rows of every merged
        /// key. Being async void, it returns to the caller at the first await, before the
        /// repository work finishes.
        /// </summary>
        public async void Register()
        {
            Dictionary<string, List<TackTimeDecs>> entities = new Dictionary<string, List<TackTimeDecs>>();
            foreach (var workflow in WorkFlows)
            {
                // Each WorkFlowAttribute names the workflow in one language; a later attribute of
                // the same language overwrites an earlier one. Example: enum Feed queued with
                // sequence "2" is stored under key "Feed2".
                IEnumerable<WorkFlowAttribute> workflow_attrs = workflow.Item1.GetCustomAttributes<WorkFlowAttribute>();
                foreach (var attr in workflow_attrs) 
                { 
                    if (TackTimeLanuages.ContainsKey(attr.Language))
                    {
                        if (TackTimeLanuages[attr.Language].ContainsKey(workflow.Item1.Name + workflow.Item2))
                        {
                            TackTimeLanuages[attr.Language][workflow.Item1.Name + workflow.Item2] = (attr.Name, string.Empty);
                        }
                        else
                        {
                            TackTimeLanuages[attr.Language].Add(workflow.Item1.Name + workflow.Item2, (attr.Name, string.Empty));
                        }
                    }
                    else
                    {
                        TackTimeLanuages.Add(attr.Language, new Dictionary<string, (string, string)>() { { workflow.Item1.Name + workflow.Item2, (attr.Name, string.Empty) } });
                    }
                }
                // The zh_ww table is created by the first workflow that finds it missing, seeded
                // with that workflow's key as its own name; the step loop below indexes zh_ww
                // without checking, so it has to exist by then.
                if(!TackTimeLanuages.ContainsKey("zh_ww"))
                {
                    TackTimeLanuages.Add("zh_ww", new Dictionary<string, (string, string)>() { { workflow.Item1.Name + workflow.Item2, (workflow.Item1.Name + workflow.Item2, string.Empty) } });
                }
                
                ConcurrentDictionary<int, string> motions = new ConcurrentDictionary<int, string>();
                // Convert.ToInt32 turns each enum value into the step ID, so an enum value outside
                // the int range throws here.
                foreach (var item in Enum.GetValues(workflow.Item1))
                {
                    var itemName = Enum.GetName(workflow.Item1, item);
                    var itemValue = Convert.ToInt32(item);
                    string itemDesc = string.Empty;

                    var field = workflow.Item1.GetField(itemName);
                    // A DescriptionAttribute, when present, supplies the step description;
                    // otherwise it stays empty.
                    var attribute = field.GetCustomAttribute<DescriptionAttribute>();
                    if (attribute != null)
                    {
                        itemDesc = attribute.Description;
                    }
                    if (!entities.ContainsKey(workflow.Item1.Name + workflow.Item2))
                    {
                        entities.Add(workflow.Item1.Name + workflow.Item2 , new List<TackTimeDecs>());
                    }
                    entities[workflow.Item1.Name + workflow.Item2].Add(new TackTimeDecs { ActionID = itemValue, ActionName = itemName, WorkFlow = workflow.Item1.Name + workflow.Item2,Description=itemDesc });

                    // TryAdd keeps the first name seen for a given value.
                    motions.TryAdd(itemValue, itemName);

                    // MotionAttribute entries set per-language step names and descriptions under a
                    // key such as "Feed2-3" for value 3, overwriting earlier entries for the same
                    // language and key.
                    IEnumerable<MotionAttribute> motion_attrs = field.GetCustomAttributes<MotionAttribute>();
                    foreach (var attr in motion_attrs)
                    {
                        if (TackTimeLanuages.ContainsKey(attr.Language))
                        {
                            if (TackTimeLanuages[attr.Language].ContainsKey($"{workflow.Item1.Name + workflow.Item2}-{itemValue}"))
                            {
                                TackTimeLanuages[attr.Language][$"{workflow.Item1.Name + workflow.Item2}-{itemValue}"] = (attr.Name, attr.Description);
                            }
                            else
                            {
                                TackTimeLanuages[attr.Language].Add($"{workflow.Item1.Name + workflow.Item2}-{itemValue}", (attr.Name, attr.Description));
                            }
                        }
                        else
                        {
                            TackTimeLanuages.Add(attr.Language, new Dictionary<string, (string, string)>() { { $"{workflow.Item1.Name + workflow.Item2}-{itemValue}", (attr.Name, attr.Description) } });
                        }
                    }
                    // The zh_ww step entry falls back to the enum member name and description
                    // unless a MotionAttribute already supplied one.
                    if (!TackTimeLanuages["zh_ww"].ContainsKey($"{workflow.Item1.Name + workflow.Item2}-{itemValue}"))
                    {
                        TackTimeLanuages["zh_ww"].Add($"{workflow.Item1.Name + workflow.Item2}-{itemValue}", (itemName, itemDesc));
                    }
                }
                // The new map replaces any earlier one for this key, so registering again drops
                // steps no longer in the enum.
                TackTimeDescriptions.AddOrUpdate(workflow.Item1.Name + workflow.Item2, motions, (oldKey, oldValue) => motions);
            }
            // Catalogues already in the shared block, written by an earlier Register under the
            // same map name, are merged only for keys this call did not build, so local
            // definitions win; each property name is parsed back to the integer step ID.
            var tacktime_headers = TackTimeShareCache.ReadInfoFromMemory("tacktime");
            if (tacktime_headers is not null)
            {
                foreach (var child in tacktime_headers)
                {
                    if (!entities.ContainsKey(child.Key))
                    {
                        entities.Add(child.Key, new List<TackTimeDecs>());
                        foreach (var item in child.Value.AsObject())
                        {
                            entities[child.Key].Add(new TackTimeDecs { ActionID = int.Parse(item.Key), ActionName = item.Value.ToString(), WorkFlow = child.Key  });
                        }
                    }
                   
                }


            }

            // The shared block gets one JSON object mapping workflow key to an object of step ID
            // text to step name, e.g. {"Feed2":{"3":"Pick"}}; descriptions are not carried in it.
            JsonObject root = new JsonObject();
            foreach (var entity in entities)
            {
                JsonObject child = new JsonObject();
                foreach (var item in entity.Value)
                {
                    // A step listed twice (an enum alias, or a workflow queued twice) is set again.
                    child[item.ActionID.ToString()] = item.ActionName;
                }
                root.Add(entity.Key, child);
            }
            TackTimeShareCache.WriteInfoToMemory("tacktime", root);
            // All stored TackTimeDecs rows are loaded and those whose WorkFlow matches a merged
            // key are deleted before the fresh rows are inserted, so rows for merged keys are
            // replaced while rows for other keys stay.
            var (records, count) = await TackRepository.GetListAsync<TackTimeDecs>(t=>true);
            if (count > 0)
            {
                List<TackTimeDecs> waitDeleteItems = new List<TackTimeDecs>();
                foreach (var entity in entities)
                {
                    var items = records.FindAll(r => r.WorkFlow == entity.Key);
                    if (items != null)
                    {
                        waitDeleteItems.AddRange(items);
                    }
                }
                await TackRepository.DeleteManyAsync<TackTimeDecs>(waitDeleteItems.Select(r => r.Id).ToList());
            }
            
            // Rows rebuilt from shared memory carry no description, since the block holds names
            // only.
            List<TackTimeDecs> temp = new List<TackTimeDecs>();
            foreach (var entity in entities)
            {
                temp.AddRange(entity.Value);
            }
            await TackRepository.InsertManyAsync<TackTimeDecs>(temp);
            // Only the local lists are cleared; WorkFlows keeps its entries, so a second Register
            // repeats the same work.
            entities.Clear();
        }

        /// <summary>
        /// Copies the shared catalogue into TackTimeDescriptions for workflow keys not yet present;
        /// a key already held keeps its map even if the block has other steps. Returns without
        /// change when the block is blank.
        /// </summary>
        public static void Refresh()
        {
            JsonObject? child = TackTimeShareCache.ReadInfoFromMemory("tacktime");
            if (child is null) return;
            foreach (var workflow in child)
            {
                if (!TackTimeDescriptions.ContainsKey(workflow.Key))
                {
                    TackTimeDescriptions.TryAdd(workflow.Key, new ConcurrentDictionary<int, string>());
                    foreach (var motion in workflow.Value.AsObject())
                    {
                        TackTimeDescriptions[workflow.Key].TryAdd(int.Parse(motion.Key), motion.Value.ToString());
                    }
                }
            }
        }

    }
}
