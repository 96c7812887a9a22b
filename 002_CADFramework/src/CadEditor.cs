/*
 * Wraps the editor's prompt calls so that each typed Get method builds its prompt options from
 * settings staged beforehand in shared static state, runs the prompt and returns a plain value. A
 * caller first stages keywords, a default value, AllowNone or a whole options object through
 * AddKeyword, SetDefaultValue, SetAllowNone or Option, and then calls a Get method. That method
 * creates an AdvancedOptionsDisposable, whose constructor folds the staged settings into
 * AdvancedOptions.option and whose OnDestruct clears them, so staged settings serve one prompt
 * only. The raw prompt result stays in AdvancedOptions.result until the next prompt, and Status,
 * Result and AdvancedResult read it from there.
 */
using System;
using System.Collections.Generic;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;



namespace CADFramework
{
    public static class CadEditor
    {
        /// <summary>
        /// A non-null ptBase becomes the option's base point with UseBasePoint switched on. The
        /// prompt then runs inside a Cad.SysVarOverwrite scope that sets TEMPOVERRIDES to 0.
        /// </summary>
        public static Point3d GetPoint(string message, Point3d? ptBase = null)
        {
            using (var advancedOptionsDisposable = new AdvancedOptionsDisposable<Point3d, PromptPointOptions>(message))
            {
                if (ptBase != null)
                {
                    // ptBase is known to be non-null here, so the ?? default fallback is never
                    // taken. Because this assignment comes after the constructor, it overrides any
                    // base point that a staged Option carried.
                    AdvancedOptions.option.BasePoint = ptBase ?? default;
                    AdvancedOptions.option.UseBasePoint = true;
                }
                using (var overwrite = new Cad.SysVarOverwrite("TEMPOVERRIDES", 0))
                {
                    return advancedOptionsDisposable.InvokeEditorGetFunction(Cad.Editor.GetPoint);
                }
            }

        }

        public static Point3d GetCorner(string message, Point3d ptFirstCorner)
        {
            using (var advancedOptionsDisposable = new AdvancedOptionsDisposable<Point3d, PromptCornerOptions>(message))
            {
                // The constructor builds a new PromptCornerOptions with Point3d.Origin as its base
                // point, and this line replaces it with the real first corner. For example, a call
                // with (10,5,0) takes the corner relative to that point rather than to the origin.
                AdvancedOptions.option.BasePoint = ptFirstCorner;
                using (var overwrite = new Cad.SysVarOverwrite("TEMPOVERRIDES", 0))
                {
                    return advancedOptionsDisposable.InvokeEditorGetFunction(Cad.Editor.GetCorner);
                }
            }
        }

        /// <summary>
        /// Returns the picked entity's ObjectId, or default(ObjectId) when the prompt does not end
        /// with OK, so check Status to tell the two cases apart.
        /// </summary>
        public static ObjectId GetEntity(string message)
        {
            using (var advancedOptionsDisposable = new AdvancedOptionsDisposable<ObjectId, PromptEntityOptions>(message))
            {
                return advancedOptionsDisposable.InvokeEditorGetFunction(Cad.Editor.GetEntity);
            }
        }

        public static ObjectId GetNestedEntity(string message)
        {
            using (var advancedOptionsDisposable = new AdvancedOptionsDisposable<ObjectId, PromptNestedEntityOptions>(message))
            {
                return advancedOptionsDisposable.InvokeEditorGetFunction(Cad.Editor.GetNestedEntity);
            }
        }

        public static string GetString(string message)
        {
            using (var advancedOptionsDisposable = new AdvancedOptionsDisposable<string, PromptStringOptions>(message))
            {
                return advancedOptionsDisposable.InvokeEditorGetFunction(Cad.Editor.GetString);
            }
        }

        /// <summary>
        /// Keywords added through AddKeyword before this call make up the choices, and a staged
        /// string default becomes Keywords.Default.
        /// </summary>
        public static string GetKeyword(string message)
        {
            using (var advancedOptionsDisposable = new AdvancedOptionsDisposable<string, PromptKeywordOptions>(message))
            {
                return advancedOptionsDisposable.InvokeEditorGetFunction(Cad.Editor.GetKeywords);
            }
        }

        /// <summary>
        /// A cancel or an empty reply returns 0, exactly like a typed 0, so only Status
        /// distinguishes them.
        /// </summary>
        public static int GetInt(string message)
        {
            using (var advancedOptionsDisposable = new AdvancedOptionsDisposable<int, PromptIntegerOptions>(message))
            {
                return advancedOptionsDisposable.InvokeEditorGetFunction(Cad.Editor.GetInteger);
            }
        }

        /// <summary>
        /// A staged default must be a boxed double to apply here, and the same holds for GetAngle
        /// and GetDistance.
        /// </summary>
        public static double GetDouble(string message)
        {
            using (var advancedOptionsDisposable = new AdvancedOptionsDisposable<double, PromptDoubleOptions>(message))
            {
                return advancedOptionsDisposable.InvokeEditorGetFunction(Cad.Editor.GetDouble);
            }
        }

        public static double GetAngle(string message)
        {
            using (var advancedOptionsDisposable = new AdvancedOptionsDisposable<double, PromptAngleOptions>(message))
            {
                return advancedOptionsDisposable.InvokeEditorGetFunction(Cad.Editor.GetAngle);
            }
        }

        public static double GetDistance(string message)
        {
            using (var advancedOptionsDisposable = new AdvancedOptionsDisposable<double, PromptDistanceOptions>(message))
            {
                return advancedOptionsDisposable.InvokeEditorGetFunction(Cad.Editor.GetDistance);
            }
        }

        /*******************Advanced api*******************/

        public static void AddKeyword(string szKeyword, string szLocalName, string szDisplayName)
        {
            // Keywords accumulate until the next prompt's cleanup, so several calls before one Get
            // method add several keywords, each registered as visible and enabled.
            AdvancedOptions.AddKeyword(szKeyword, szLocalName, szDisplayName);
        }

        public static void SetDefaultValue(object val)
        {
            // Accepts any object, but it only takes effect if its runtime type matches the next
            // Get method's return type and that prompt accepts defaults.
            AdvancedOptions.SetDefaultValue(val);
        }

        /// <summary>
        /// Lets the next prompt accept an empty reply; string prompts are excluded by
        /// IsAllowNoneSupported.
        /// </summary>
        public static void SetAllowNone()
        {
            AdvancedOptions.SetAllowNone();
        }
     


        /// <summary>
        /// Reads the latest prompt's status. result starts as null and CleanUp does not reset it,
        /// so at least one earlier Get call is needed.
        /// </summary>
        public static PromptStatus Status
        {
            get
            {
                return AdvancedOptions.result.Status;
            }
        }

        public static PromptResult Result
        {
            get
            {
                return AdvancedOptions.result;
            }
        }

        /// <summary>
        /// Returns the last prompt result when it is of type T, such as PromptPointResult after
        /// GetPoint. Otherwise it builds a new T through Activator.CreateInstance, which requires T
        /// to have a parameterless constructor.
        /// </summary>
        public static T AdvancedResult<T>()
        {
            
            if (AdvancedOptions.result is T)//当结果是对象时  
            {
                return (T)AdvancedOptions.result;
            }
            return (T)Activator.CreateInstance(typeof(T));
        }

        /// <summary>
        /// Setting a whole options object lets a caller configure members that the staging methods
        /// don't cover. The next Get method reuses it only when it already has that method's option
        /// type; otherwise it is replaced.
        /// </summary>
        public static dynamic Option
        {
            get
            {
                return AdvancedOptions.option;
            }
            set
            {
                AdvancedOptions.option = value;
            }
        }

        /// <summary>
        /// Holds the staged settings plus the last prompt's options and result as static fields
        /// shared by every prompt call.
        /// </summary>
        private static class AdvancedOptions
        {
            public struct KeywordItem
            {
                public KeywordItem(string szg, string szl, string szd)
                {
                    szGlobal = szg;
                    szLocal = szl;
                    szDisplayName = szd;
                }

                public string szGlobal { get; }
                public string szLocal { get; }
                public string szDisplayName { get; }
            };
            /// <summary>
            /// Entries keep insertion order, which is the order in which they are added to the
            /// prompt's Keywords.
            /// </summary>
            public static List<KeywordItem> g_lstKeyword = new List<KeywordItem>();

            public static void AddKeyword(string szKeyword, string szLocalName, string szDisplayName)
            {
                g_lstKeyword.Add(new KeywordItem(szKeyword, szLocalName, szDisplayName));
            }
            private static object g_objDefaultValue = null;
            private static bool g_bUseDefault = false;
            public static void SetDefaultValue(object val)
            {
                g_objDefaultValue = val;
                g_bUseDefault = true;
            }

            private static bool g_bAllowNone = false;
            public static void SetAllowNone()
            {
                g_bAllowNone = true;
            }

            /// <summary>
            /// Resets everything staged, including option, but leaves result in place so it can
            /// still be read after the prompt ends.
            /// </summary>
            public static void CleanUp()
            {
                g_lstKeyword.Clear();
                g_objDefaultValue = null;
                g_bUseDefault = false;
                g_bAllowNone = false;
                option = null;
            }

            public static bool IsKeywordValid()
            {
                return g_lstKeyword.Count > 0;
            }

            public static bool IsDefaultValid<T>()
            {
                // Both the flag and the runtime type must match. For example, SetDefaultValue(5)
                // before GetDouble stores a boxed int, which is not a double, so no default is
                // set.
                return g_objDefaultValue is T && g_bUseDefault;
            }

            public static T DefaultValue<T>()
            {
                try
                {
                    // Callers check IsDefaultValid first, so the cast normally succeeds; any
                    // failure falls back to default(T).
                    return (T)g_objDefaultValue;
                }
                catch (Exception)
                {
                    return default(T);
                }
            }

            public static bool IsAllowNoneValid()
            {
                return g_bAllowNone;
            }

            public static dynamic result = null;
            /// <summary>
            /// Both fields are dynamic so that one field can hold any options or result type, with
            /// members bound at run time.
            /// </summary>
            public static dynamic option = null;
        }

        /// <summary>
        /// TData is the value a Get method returns and TOption is the options class it prompts
        /// with. Construction prepares AdvancedOptions.option, and InvokeEditorGetFunction runs the
        /// prompt.
        /// </summary>
        private class AdvancedOptionsDisposable<TData, TOption> : BaseDisposableWrapper
        {
            protected override void OnDestruct()
            {
                AdvancedOptions.CleanUp();
            }

            public AdvancedOptionsDisposable(string message)
            {
                message = message.TrimLeftOne(Environment.NewLine, false);//防控制台换行
                message = Environment.NewLine + message;//提示前加换行
                // Any failure while building the option is shown, and the prompt still runs with
                // whatever option state was reached.
                try
                {
                    // A staged option of the matching type is kept and only receives the new
                    // message. Anything else, including the null left by CleanUp, is replaced by a
                    // fresh instance.
                    if (AdvancedOptions.option == null || !(AdvancedOptions.option is TOption))
                    {
                        if (typeof(TOption) == typeof(PromptCornerOptions))
                        {
                            // PromptCornerOptions is constructed with a message and a base point,
                            // so Origin is passed here and GetCorner overwrites it afterwards.
                            AdvancedOptions.option = Activator.CreateInstance(typeof(TOption), message, Point3d.Origin);
                        }
                        else
                        {
                            AdvancedOptions.option = Activator.CreateInstance(typeof(TOption), message);
                        }
                    }
                    else
                    {
                        AdvancedOptions.option.Message = message;
                    }
                    //相当于注册关键词，添加到即将invoke的对象option中
                    if (AdvancedOptions.IsKeywordValid() && IsKeywordListSupported(AdvancedOptions.option))//添加关键词
                    {
                        foreach (var item in AdvancedOptions.g_lstKeyword)
                        {
                            AdvancedOptions.option.Keywords.Add(item.szGlobal, item.szLocal, item.szDisplayName, true, true);
                        }
                        // Makes the prompt show the registered keywords after the message text.
                        AdvancedOptions.option.AppendKeywordsToMessage = true;
                    }
                    if (AdvancedOptions.IsDefaultValid<TData>() && IsDefaultValueSupported(AdvancedOptions.option))//设置默认值
                    {
                        // Keyword prompts take their default through Keywords.Default, while every
                        // other supported option uses its DefaultValue property.
                        if (AdvancedOptions.option is PromptKeywordOptions)
                        {
                            AdvancedOptions.option.Keywords.Default = AdvancedOptions.DefaultValue<TData>();
                        }
                        else
                        {
                            AdvancedOptions.option.DefaultValue = AdvancedOptions.DefaultValue<TData>();
                        }
                    }
                    if (AdvancedOptions.IsAllowNoneValid() && IsAllowNoneSupported(AdvancedOptions.option))//允许右键取消
                    {
                        // Each branch casts to the options type that owns AllowNone. The first
                        // matching is-test wins, and an option matched by none is left unchanged.
                        if (AdvancedOptions.option is PromptCornerOptions)
                        {
                            ((PromptCornerOptions)AdvancedOptions.option).AllowNone = true;
                        }
                        else if (AdvancedOptions.option is PromptEntityOptions)
                        {
                            ((PromptEntityOptions)AdvancedOptions.option).AllowNone = true;
                        }
                        else if (AdvancedOptions.option is PromptNestedEntityOptions)
                        {
                            ((PromptNestedEntityOptions)AdvancedOptions.option).AllowNone = true;
                        }
                        else if (AdvancedOptions.option is PromptKeywordOptions)
                        {
                            ((PromptKeywordOptions)AdvancedOptions.option).AllowNone = true;
                        }
                        else if (AdvancedOptions.option is PromptNumericalOptions)
                        {
                            ((PromptNumericalOptions)AdvancedOptions.option).AllowNone = true;
                        }
                        else if (AdvancedOptions.option is PromptAngleOptions)
                        {
                            ((PromptAngleOptions)AdvancedOptions.option).AllowNone = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Cad.ShowErrorAlertDialog("设置提示选项失败，{0}", ex.Message);
                }
            }

            /// <summary>
            /// String prompts are left out of keyword registration, and every other options type
            /// receives the staged keywords.
            /// </summary>
            private static bool IsKeywordListSupported(dynamic option)//是否支持添加keyword
            {
                if (option is PromptStringOptions)
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Corner, entity and nested-entity prompts never receive a default value.
            /// </summary>
            private static bool IsDefaultValueSupported(dynamic option)
            {
                if (option is PromptCornerOptions)
                {
                    return false;
                }
                if (option is PromptEntityOptions)
                {
                    return false;
                }
                if (option is PromptNestedEntityOptions)
                {
                    return false;
                }
                return true;
            }

            private static bool IsAllowNoneSupported(dynamic option)
            {
                if (option is PromptStringOptions)
                {
                    return false;
                }
                return true;
            }
            //使用一个委托去操作
            public delegate TResult EditorGetFunction<TResult>(TOption val);

            /// <summary>
            /// Passing the dynamic option makes the call, and therefore val, dynamically bound.
            /// Status, StringResult, ObjectId and Value are then looked up at run time on whichever
            /// result type the editor returns.
            /// </summary>
            public TData InvokeEditorGetFunction<TResult>(EditorGetFunction<TResult> pGetFunction)
            {
                var val = pGetFunction(AdvancedOptions.option);
                // The result is stored before any status check, so Status, Result and
                // AdvancedResult also see canceled replies and keyword replies.
                AdvancedOptions.result = val;
                if (val.Status != PromptStatus.OK)
                {
                    // Any non-OK status, including a typed keyword, yields default(TData): null, 0
                    // or a default ObjectId. A typed keyword stays available in
                    // Result.StringResult.
                    return default(TData);
                }
                else if (AdvancedOptions.option is PromptStringOptions || AdvancedOptions.option is PromptKeywordOptions)
                {
                    // String and keyword replies come back in StringResult and entity picks in
                    // ObjectId. Points and numbers take the final Value branch, so a
                    // PromptPointResult yields a Point3d.
                    return (TData)val.StringResult;
                }
                else if (AdvancedOptions.option is PromptEntityOptions || AdvancedOptions.option is PromptNestedEntityOptions)
                {
                    return (TData)val.ObjectId;
                }
                else
                {
                    //int double 
                    return (TData)val.Value;
                }
            }
        }
    }
}
