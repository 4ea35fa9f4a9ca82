/*
 * Holds static checks that throw a plain Exception with a message on the first missing or blank
 * parameter they find. They cover three input shapes: a DbObject map, a list of CloudParameter
 * pairs, and a DbArray of DbObjects. Nothing is returned; passing the check simply means no
 * exception was thrown.
 */
using System;
using System.Collections.Generic;
using Cloud.Public;

namespace CALDEREN.NextInterface.DataAccess
{
    public class DAHelp
    {
        public static void CheckDbObjectContainsKey(DbObject item, params string[] array)
        {
            // A null or empty map fails even when no keys are requested.
            if (item == null || item.Count == 0)
            {
                throw new Exception("参数列表不能为空!");
            }
            for (int i = 0; i < array.Length; i++)
            {
                if (!item.ContainsKey(array[i]))
                {
                    throw new Exception("参数" + array[i] + "为必填项!");
                }
                // A value counts as blank when it is null or its ToString is empty or whitespace.
                // For example, "  " fails and the number 0 passes.
                if (item.GetValue(array[i]) == null || string.IsNullOrWhiteSpace(item.GetValue(array[i]).ToString()))
                {
                    throw new Exception("参数" + array[i] + "的值不能为空!");
                }
            }
        }

        /// <summary>
        /// 检查参数是否合法
        /// </summary>
        public static void CheckContainsKey(List<CloudParameter> item, string[] array)
        {
            if (item == null || item.Count == 0)
            {
                throw new Exception("参数列表不能为空!");
            }
            // This loop only checks that every requested key exists somewhere in the list.
            int num = 0;
            while (num < array.Length)
            {
                if (!item.Exists(x => x.Key == array[num]))
                {
                    throw new Exception("参数" + array[num] + "为必填项");
                }
                num++;
            }
            // This loop checks every item's value, including keys that were not requested. For
            // example, with a=1 and b="" and only "a" requested, it still throws for b.
            for (int i = 0; i < item.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(item[i].Value))
                {
                    throw new Exception("参数" + item[i].Key + "的值不能为空");
                }
            }
        }

        /// <summary>
        /// 检查数据集合数组里每一个数据里是否存在某个必要的键key
        /// </summary>
        /// <param name="dar">数据集合</param>
        /// <param name="array">检查的key数组</param>
        public static void CheckContainsPram(DbArray dar, params string[] array)
        {
            if (dar == null || dar.Count == 0)
            {
                throw new Exception("参数列表不能为空!");
            }
            // Every row is checked against every requested key, and the first row that fails stops
            // the check. string.Equals here is ordinal, so "Code" does not match "code".
            foreach (DbObject option in dar)
            {
                foreach (var op in array)
                {
                    bool found = false;
                    foreach (KeyValuePair<string, object> kvp in option)
                    {
                        if (kvp.Key.Equals(op))
                        {
                            if (kvp.Value == null || String.IsNullOrWhiteSpace(kvp.Value.ToString()))
                            {
                                throw new Exception("参数" + kvp.Key + "的值不能为空");
                            }
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        throw new Exception("参数" + op + "为必填项");
                    }
                }
            }
        }
    }
}
