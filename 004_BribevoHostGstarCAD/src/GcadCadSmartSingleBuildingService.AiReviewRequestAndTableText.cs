/*
 * Builds an AI drawing-review request, posts it to an OpenAI-style chat-completions endpoint, and
 * turns the reply into table rows. It also supplies helpers that draw those rows into model space
 * as cells and text. BuildAiReviewPrompt wraps the drawing JSON. SendAiReviewRequest normalizes
 * the endpoint, serializes the payload through BuildOpenAiRequestJson, and returns the assistant
 * content. MergeLocalReviewDataIntoAiResult puts the plugin's own rule findings into that reply
 * and recounts the summary. ParseAiReviewIssueRows then flattens summary, issues and manual-review
 * entries into AiReviewIssueRow objects. All JSON is handled as JavaScriptSerializer dictionaries
 * and object arrays, read through GetJsonValue and GetJsonBool, while WrapTableText,
 * CalculateRowHeight, AppendCell and AppendCenteredText lay out each row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Web.Script.Serialization;
using Bribevo.Cad.Abstractions;
using GrxCAD.DatabaseServices;
using GrxCAD.Geometry;
using GrxCAD.Colors;

namespace Bribevo.Host.GstarCAD
{
    internal sealed partial class GcadCadSmartSingleBuildingService
    {
        /// <summary>
        /// Returns the user message: fixed review instructions, then the provider display name
        /// (empty when provider is null), then drawingJson appended verbatim at the very end.
        /// </summary>
        private static string BuildAiReviewPrompt(AiReviewProvider provider, string drawingJson)
        {
            // The instructions bind the model to plugin-computed metrics and tell it to include
            // FAIL check items and local findings. They also ask for a
            // summary/issues/need_manual_review JSON shape, which is the shape
            // ParseAiReviewIssueRows reads.
            return "你是建筑专业施工图审查助手。必须遵守：CAD本地程序已输出客观几何量化结果，你不能重新猜测几何尺寸；只根据JSON中的插件计算指标、图层角色、图元句柄、文字做规范条文匹配、文字矛盾识别和整改建议。\n" +
                "Review only from the CAD JSON evidence and ProjectInfo. Do not use web pages, forum content, local practice notes, or unofficial summaries as normative basis.\n" +
                "Read building_model first. It is the semantic model created by the CAD plugin: fire_compartments, spaces, doors, windows, stairs, walls, fire_walls, evacuation_paths, evacuation_calculation_rows, check_items, local_checks, local_rule_findings, unresolved_items. check_items is the normalized review checklist: FAIL items must be included in issues, PASS items are checked/approved context. Use Entities only as supporting evidence.\n" +
                "The plugin has already calculated all geometry metrics. You must not calculate dimensions from coordinates or bounding boxes. Use only measured_metrics for size judgment: door_clear_width_mm, window_clear_width_mm, stair_flight_clear_width_mm, stair_platform_depth_mm, wall_segment_clear_distance_mm, passage_width_mm.\n" +
                "Each entity has dimension_judgement_allowed. This field means whether AI may use this entity's measured_metrics for code size checks; it does not mean whether the original CAD geometry is closed or graphically complete, and it is unrelated to whether the entity is a block, line, or non-closed polyline. If dimension_judgement_allowed=true and the corresponding measured_metrics value is greater than 0, treat the plugin-precomputed metric as usable evidence. If dimension_judgement_allowed=false, do not make size judgments from that entity.\n" +
                "Read dimension_judgement_summary.global_manual_review_allowed. You may output an overall/manual-review item for the whole drawing only when it is true. If it is false, never mark the whole drawing as unable to audit just because some entities are non-closed or have dimension_judgement_allowed=false; review all entities with dimension_judgement_allowed=true and report false entities only by their own handles.\n" +
                "local_rule_findings are deterministic findings produced by the CAD plugin. You must include them in issues and must not ignore or recalculate them.\n" +
                "Select applicable current Chinese national codes by ProjectInfo: GB 55037-2022 is the priority mandatory code; use GB 50016-2014 (2018 edition) only for quantified fire-protection values not explicitly quantified by GB 55037; use GB 51251-2017 only when the CAD evidence contains smoke exhaust or natural smoke exhaust information.\n" +
                "For industrial plant/warehouse, focus on industrial fire classification, fire compartment, evacuation exits, door opening direction, evacuation width and distance. For civil public/residential buildings, use the corresponding public/residential evacuation provisions.\n" +
                "LayerRoles is the authoritative layer-role mapping. Role '窗' means window layers, and role '门' means door layers. Never treat window layers as building layers or door layers as generic door-window layers.\n" +
                "Only output an issue when JSON contains direct evidence: recognized text or layer role, object handle, usable measured_metrics, space/topology evidence when required, and a matching official clause. A block, single line, or non-closed entity with usable plugin-precomputed measured_metrics is valid evidence for size review. Do not invent measurements, do not infer unprovided areas, and do not turn uncertainty into a violation. If evidence is insufficient or the clause is uncertain, put it in need_manual_review.\n" +
                "When citing a clause, include the complete standard name and clause number. If multiple codes may apply, use the stricter official national code and explain why in the problem text. Do not cite a clause unless it matches ProjectInfo and the CAD evidence.\n" +
                "请输出固定JSON格式：{\"summary\":\"...\",\"issues\":[{\"severity\":\"P1/P2/P3\",\"category\":\"几何/语义/标注/规范\",\"object_handles\":[\"...\"],\"clause_number\":\"规范条文号\",\"standard_name\":\"规范名字\",\"problem\":\"问题描述\",\"fix\":\"整改建议\"}],\"need_manual_review\":[\"...\"]}。\n" +
                "如果证据不足，必须写入need_manual_review，不要编造结论。供应商=" + (provider == null ? string.Empty : provider.DisplayName) + "。\n" +
                "CAD审图JSON如下：\n" + drawingJson;
        }

        /// <summary>
        /// Performs a blocking POST and returns the first choice's message content. It falls back
        /// to the raw response body when that content is empty, and throws
        /// InvalidOperationException with the status code, reason and body on any non-success
        /// status.
        /// </summary>
        private static string SendAiReviewRequest(string endpoint, string model, string apiKey, string prompt)
        {
            using (HttpClient client = new HttpClient())
            {
                // Raised above HttpClient's 100-second default, because a whole-drawing review can
                // take minutes; exceeding it surfaces as a cancellation exception from SendAsync.
                client.Timeout = TimeSpan.FromSeconds(180);
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, NormalizeChatEndpoint(endpoint)))
                {
                    // TryAddWithoutValidation keeps the header collection from parsing the value,
                    // so the key is sent exactly as given after the Bearer prefix.
                    request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiKey);
                    request.Headers.TryAddWithoutValidation("Accept", "application/json");
                    request.Headers.TryAddWithoutValidation("User-Agent", "BRIBEVO-AIReview/1.0");
                    request.Content = new StringContent(BuildOpenAiRequestJson(model, prompt), Encoding.UTF8, "application/json");
                    // Synchronous wait on the async call; the calling thread is blocked until the
                    // response arrives or the timeout fires.
                    HttpResponseMessage response = client.SendAsync(request).GetAwaiter().GetResult();
                    // The body is read before the status check so that an error response's text
                    // can go into the exception message.
                    string responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new InvalidOperationException("AI审图接口调用失败: " + (int)response.StatusCode + " " + response.ReasonPhrase + "\r\n" + responseText);
                    }

                    string assistantText = ExtractOpenAiAssistantText(responseText);
                    // A reply without a usable choices/message/content path still reaches the
                    // caller as the unchanged body text.
                    return string.IsNullOrWhiteSpace(assistantText) ? responseText : assistantText;
                }
            }
        }

        /// <summary>
        /// Trims spaces and trailing slashes, then appends the chat path only if it is not already
        /// there, compared case-insensitively. For example ".../v1/" becomes
        /// ".../v1/chat/completions", and ".../v1/chat/completions/" loses only its slash. A null
        /// endpoint yields just "/chat/completions".
        /// </summary>
        private static string NormalizeChatEndpoint(string endpoint)
        {
            string value = (endpoint ?? string.Empty).Trim().TrimEnd('/');
            if (value.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }

            return value + "/chat/completions";
        }

        /// <summary>
        /// Serializes a chat-completions body with model, temperature 0.2 and two messages. The
        /// system message demands bare JSON and forbids measuring from raw coordinates; the user
        /// message carries the prompt.
        /// </summary>
        private static string BuildOpenAiRequestJson(string model, string prompt)
        {
            // MaxJsonLength is lifted to int.MaxValue because the prompt embeds the whole drawing
            // JSON, and the serializer's default limit would make Serialize throw on large
            // drawings.
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            Dictionary<string, object> payload = new Dictionary<string, object>
            {
                ["model"] = model,
                ["temperature"] = 0.2,
                ["messages"] = new object[]
                {
                    new Dictionary<string, object>
                    {
                        ["role"] = "system",
                        ["content"] = "你是建筑专业施工图单体平面校审工程师。只输出纯净标准JSON，禁止任何前置文字、思考过程、markdown、注释、额外说明；禁止根据原始坐标自行测量尺寸，只能采信插件JSON预计算指标。"
                    },
                    new Dictionary<string, object>
                    {
                        ["role"] = "user",
                        ["content"] = prompt
                    }
                }
            };
            // The dictionary keys become JSON property names exactly as written, so the keys must
            // match what the endpoint expects.
            return serializer.Serialize(payload);
        }

        /// <summary>
        /// Walks choices[0].message.content. Any missing or wrongly typed level returns an empty
        /// string, while text that is not valid JSON makes DeserializeObject throw out of this
        /// method and out of SendAiReviewRequest.
        /// </summary>
        private static string ExtractOpenAiAssistantText(string responseJson)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            // DeserializeObject maps JSON objects to string-keyed dictionaries and arrays to
            // object[], which is why every level below is tested with these two casts.
            IDictionary<string, object> root = serializer.DeserializeObject(responseJson) as IDictionary<string, object>;
            object choicesObject;
            if (root == null || !root.TryGetValue("choices", out choicesObject))
            {
                return string.Empty;
            }

            // Only the first choice is read; any further choices are ignored.
            object[] choices = choicesObject as object[];
            if (choices == null || choices.Length == 0)
            {
                return string.Empty;
            }

            IDictionary<string, object> firstChoice = choices[0] as IDictionary<string, object>;
            object messageObject;
            if (firstChoice == null || !firstChoice.TryGetValue("message", out messageObject))
            {
                return string.Empty;
            }

            IDictionary<string, object> message = messageObject as IDictionary<string, object>;
            object contentObject;
            if (message == null || !message.TryGetValue("content", out contentObject) || contentObject == null)
            {
                return string.Empty;
            }

            return contentObject.ToString();
        }

        /// <summary>
        /// Rewrites the AI reply so that the plugin's local rule findings and checked-item text sit
        /// inside its JSON. It returns the input unchanged when the text is blank, payload is null,
        /// no brace-delimited block exists, the block is not an object, or anything throws. On
        /// success the re-serialized JSON replaces the whole text, so any prose around the block is
        /// dropped.
        /// </summary>
        private static string MergeLocalReviewDataIntoAiResult(string responseText, AiReviewPayload payload)
        {
            if (string.IsNullOrWhiteSpace(responseText) || payload == null)
            {
                return responseText ?? string.Empty;
            }

            string jsonBlock = ExtractJsonBlock(responseText);
            if (string.IsNullOrWhiteSpace(jsonBlock))
            {
                return responseText;
            }

            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                IDictionary<string, object> root = serializer.DeserializeObject(jsonBlock) as IDictionary<string, object>;
                if (root == null)
                {
                    return responseText;
                }

                object summaryValue;
                // If the model returned summary as a string, as the prompt's format asks, it is
                // not a dictionary here and gets replaced by a new object, so the string text is
                // lost.
                IDictionary<string, object> summary = root.TryGetValue("summary", out summaryValue) ? summaryValue as IDictionary<string, object> : null;
                if (summary == null)
                {
                    summary = new Dictionary<string, object>();
                    root["summary"] = summary;
                }

                summary["checked_items"] = BuildCheckedItemsText(payload.Entities, payload.special_definitions);
                // Zero when payload carries no findings list.
                summary["local_rule_findings_count"] = (payload.local_rule_findings?.Count ?? 0).ToString(CultureInfo.InvariantCulture);

                object issuesObject;
                // Issues are copied into a List so that local findings can be inserted at the
                // front.
                List<object> issues = root.TryGetValue("issues", out issuesObject) && issuesObject is object[]
                    ? ((object[])issuesObject).ToList()
                    : new List<object>();
                // The duplicate key is "handle|problem", compared case-insensitively. An AI issue
                // that uses object_handles instead of handle contributes an empty handle part, for
                // example "|problem text".
                HashSet<string> existingIssueKeys = new HashSet<string>((from item in issues.OfType<IDictionary<string, object>>()
                                                                    select GetJsonValue(item, "handle") + "|" + GetJsonValue(item, "problem")), StringComparer.OrdinalIgnoreCase);
                // A null findings list is treated as empty, so only the summary fields change.
                foreach (AiReviewLocalRuleFinding finding in payload.local_rule_findings ?? new List<AiReviewLocalRuleFinding>())
                {
                    // Round-tripping through the serializer gives each finding the same dictionary
                    // shape as parsed issues, with its public property names as keys.
                    IDictionary<string, object> findingDict = serializer.DeserializeObject(SerializeToJson(finding)) as IDictionary<string, object>;
                    if (findingDict == null)
                    {
                        continue;
                    }

                    string key = finding.handle + "|" + finding.problem;
                    // HashSet.Add returns false for a key already seen, which drops findings that
                    // repeat an AI issue and findings that repeat each other.
                    if (!existingIssueKeys.Add(key))
                    {
                        continue;
                    }

                    // Each finding goes to index 0, so local findings end up before the AI issues
                    // in reverse order: findings A, B, C become C, B, A followed by the AI issues.
                    issues.Insert(0, findingDict);
                }

                root["issues"] = issues.ToArray();

                // Every dictionary whose status is not PASS is counted, including AI issues that
                // have no status field at all.
                int issueCount = issues.OfType<IDictionary<string, object>>().Count(item => !string.Equals(GetJsonValue(item, "status"), "PASS", StringComparison.OrdinalIgnoreCase));
                summary["total_issues"] = issueCount.ToString(CultureInfo.InvariantCulture);
                // A mandatory issue needs is_mandatory_clause to read as true through GetJsonBool,
                // and its status must not be PASS.
                summary["mandatory_issue_count"] = issues.OfType<IDictionary<string, object>>().Count(item => GetJsonBool(item, "is_mandatory_clause") && !string.Equals(GetJsonValue(item, "status"), "PASS", StringComparison.OrdinalIgnoreCase)).ToString(CultureInfo.InvariantCulture);
                return serializer.Serialize(root);
            }
            catch
            {
                return responseText;
            }
        }

        /// <summary>
        /// Converts a reply into rows in a fixed order: one summary row, then one row per issue,
        /// then one row per manual-review entry. Blank text, no JSON block or a non-object root
        /// yield an empty list. An exception part-way keeps the rows already added, because the
        /// catch block falls through to the return.
        /// </summary>
        public static List<AiReviewIssueRow> ParseAiReviewIssueRows(string responseText)
        {
            List<AiReviewIssueRow> rows = new List<AiReviewIssueRow>();
            if (string.IsNullOrWhiteSpace(responseText))
            {
                return rows;
            }

            string jsonBlock = ExtractJsonBlock(responseText);
            if (string.IsNullOrWhiteSpace(jsonBlock))
            {
                return rows;
            }

            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                IDictionary<string, object> root = serializer.DeserializeObject(jsonBlock) as IDictionary<string, object>;
                if (root == null)
                {
                    return rows;
                }

                object summaryValue;
                if (root.TryGetValue("summary", out summaryValue))
                {
                    // A summary row is added whenever the key exists, even if its value is a plain
                    // string; BuildAiReviewSummaryRow handles that case.
                    rows.Add(BuildAiReviewSummaryRow(summaryValue));
                }

                object issuesValue;
                if (root.TryGetValue("issues", out issuesValue) && issuesValue is object[])
                {
                    foreach (object issueObject in (object[])issuesValue)
                    {
                        IDictionary<string, object> issue = issueObject as IDictionary<string, object>;
                        if (issue == null)
                        {
                            continue;
                        }

                        string status = GetJsonValue(issue, "status");
                        string source = GetJsonValue(issue, "source");
                        // Row type rules: a local-rule item with status PASS becomes an approved
                        // row; otherwise is_mandatory_clause picks the mandatory-issue label over
                        // the plain issue label.
                        rows.Add(new AiReviewIssueRow
                        {
                            RowType = string.Equals(source, "本地规则预检", StringComparison.OrdinalIgnoreCase) && string.Equals(status, "PASS", StringComparison.OrdinalIgnoreCase)
                                ? "审查通过"
                                : GetJsonBool(issue, "is_mandatory_clause") ? "强条问题" : "问题",
                            Handle = FirstNonEmpty(GetJsonValue(issue, "handle"), GetJsonValue(issue, "object_handles"), GetJsonValue(issue, "handles")),
                            ComponentType = FirstNonEmpty(GetJsonValue(issue, "component_type"), GetJsonValue(issue, "category")),
                            SpaceName = GetJsonValue(issue, "space_name"),
                            ObjectiveFact = GetJsonValue(issue, "objective_fact"),
                            Problem = FirstNonEmpty(GetJsonValue(issue, "problem"), GetJsonValue(issue, "objective_fact")),
                            MeasuredValue = FirstNonEmpty(GetJsonValue(issue, "measured_value"), GetJsonValue(issue, "measured_metrics")),
                            ClauseNumber = FirstNonEmpty(GetJsonValue(issue, "standard_code"), GetJsonValue(issue, "clause_number"), GetJsonValue(issue, "basis")),
                            StandardName = FirstNonEmpty(GetJsonValue(issue, "standard_content"), GetJsonValue(issue, "standard_name"), GetJsonValue(issue, "standard")),
                            Suggest = FirstNonEmpty(GetJsonValue(issue, "suggest"), GetJsonValue(issue, "fix"))
                        });
                    }
                }

                object manualReviewValue;
                // Entries may be plain strings, which the prompt's format requests, or objects. A
                // string becomes the problem text through ToString and leaves the other columns
                // empty.
                if (root.TryGetValue("need_manual_review", out manualReviewValue) && manualReviewValue is object[])
                {
                    foreach (object item in (object[])manualReviewValue)
                    {
                        // manual is null for string entries, so every column below checks it
                        // before reading keys.
                        IDictionary<string, object> manual = item as IDictionary<string, object>;
                        rows.Add(new AiReviewIssueRow
                        {
                            RowType = "人工复核",
                            Handle = manual == null ? string.Empty : FirstNonEmpty(GetJsonValue(manual, "handle"), GetJsonValue(manual, "object_handles"), GetJsonValue(manual, "handles")),
                            ComponentType = manual == null ? string.Empty : GetJsonValue(manual, "component_type"),
                            SpaceName = manual == null ? string.Empty : GetJsonValue(manual, "space_name"),
                            Problem = "需人工复核：" + (manual == null
                                ? (item == null ? string.Empty : item.ToString())
                                : FirstNonEmpty(GetJsonValue(manual, "uncertain_reason"), GetJsonValue(manual, "reason"))),
                            ClauseNumber = "人工复核",
                            StandardName = manual == null ? string.Empty : FirstNonEmpty(GetJsonValue(manual, "component_type"), GetJsonValue(manual, "space_name")),
                            Suggest = "补充图纸证据后复核"
                        });
                    }
                }
            }
            catch
            {
            }

            return rows;
        }

        /// <summary>
        /// Builds the conclusion row. A summary that is not an object, such as a string, gives a
        /// fixed "completed, nothing returned" row, and its text is not shown.
        /// </summary>
        private static AiReviewIssueRow BuildAiReviewSummaryRow(object summaryValue)
        {
            IDictionary<string, object> summary = summaryValue as IDictionary<string, object>;
            if (summary == null)
            {
                return new AiReviewIssueRow
                {
                    RowType = "审查结论",
                    ComponentType = "整体",
                    SpaceName = "全图",
                    Problem = "AI审图完成，未返回问题项或人工复核项。",
                    ClauseNumber = "审查完成",
                    Suggest = "无须整改"
                };
            }

            // All summary fields are read as text; fields the AI did not return come back empty.
            string totalIssues = GetJsonValue(summary, "total_issues");
            string totalNeedReview = GetJsonValue(summary, "total_need_review");
            string auditScope = GetJsonValue(summary, "audit_scope");
            string applied = GetJsonValue(summary, "applied_standard_list");
            string keyNote = GetJsonValue(summary, "key_note");
            string checkedItems = GetJsonValue(summary, "checked_items");
            string localFindingCount = GetJsonValue(summary, "local_rule_findings_count");
            string resultText = "AI审图完成";
            // For example total_issues "3", total_need_review missing and
            // local_rule_findings_count "1" give "AI审图完成：问题项 3，人工复核项 0。本地规则预检问题项 1。".
            if (!string.IsNullOrWhiteSpace(totalIssues) || !string.IsNullOrWhiteSpace(totalNeedReview))
            {
                resultText += "：问题项 " + (string.IsNullOrWhiteSpace(totalIssues) ? "0" : totalIssues) + "，人工复核项 " + (string.IsNullOrWhiteSpace(totalNeedReview) ? "0" : totalNeedReview) + "。";
                if (!string.IsNullOrWhiteSpace(localFindingCount))
                {
                    resultText += "本地规则预检问题项 " + localFindingCount + "。";
                }
            }
            else
            {
                resultText += "，未返回问题项或人工复核项。";
            }

            // checked_items text, filled in by MergeLocalReviewDataIntoAiResult, is appended
            // straight after the counts.
            if (!string.IsNullOrWhiteSpace(checkedItems))
            {
                resultText += checkedItems;
            }

            int issueTotal;
            int mandatoryTotal;
            // The issue flag is set if either count parses as an integer above zero; unparsable
            // text such as "3项" counts as zero.
            bool hasIssues = (int.TryParse(totalIssues, NumberStyles.Integer, CultureInfo.InvariantCulture, out issueTotal) && issueTotal > 0)
                || (int.TryParse(GetJsonValue(summary, "mandatory_issue_count"), NumberStyles.Integer, CultureInfo.InvariantCulture, out mandatoryTotal) && mandatoryTotal > 0);

            return new AiReviewIssueRow
            {
                RowType = "审查结论",
                ComponentType = "整体",
                SpaceName = string.IsNullOrWhiteSpace(auditScope) ? "全图" : auditScope,
                Problem = resultText,
                ClauseNumber = string.IsNullOrWhiteSpace(applied) ? "审查完成" : applied,
                StandardName = keyNote,
                Suggest = hasIssues ? "存在问题项，请按问题项逐条整改后复核。" : "暂无确凿问题，按图纸原件归档复核。"
            };
        }

        /// <summary>
        /// Cuts from the first '{' to the last '}', which strips markdown fences or prose around a
        /// model's JSON. For example "```json {...} ```" yields "{...}". It does not check brace
        /// balance, so a brace in the surrounding text widens the cut and leaves parsing to fail in
        /// the caller.
        /// </summary>
        private static string ExtractJsonBlock(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            int start = text.IndexOf('{');
            int end = text.LastIndexOf('}');
            // end <= start also rejects text where the only '}' comes before the first '{'.
            if (start < 0 || end <= start)
            {
                return string.Empty;
            }

            return text.Substring(start, end - start + 1);
        }

        /// <summary>
        /// Returns the value as text, or empty when the dictionary, key or value is missing. Arrays
        /// are joined with "、" after dropping null or blank items, so ["A1", null, "B2"] gives
        /// "A1、B2".
        /// </summary>
        private static string GetJsonValue(IDictionary<string, object> dict, string key)
        {
            object value;
            if (dict == null || string.IsNullOrWhiteSpace(key) || !dict.TryGetValue(key, out value) || value == null)
            {
                return string.Empty;
            }

            object[] arr = value as object[];
            if (arr != null)
            {
                return string.Join("、", arr.Select(item => item == null ? string.Empty : item.ToString()).Where(item => !string.IsNullOrWhiteSpace(item)));
            }

            return value.ToString();
        }

        /// <summary>
        /// True only for "true", "1" or "是". A JSON true deserializes to a bool whose text is
        /// "True", which the case-insensitive comparison accepts; missing keys and every other
        /// value give false.
        /// </summary>
        private static bool GetJsonBool(IDictionary<string, object> dict, string key)
        {
            string value = GetJsonValue(dict, key);
            return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "是", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the first argument that is not null or whitespace, or empty if none is. The
        /// argument order sets the key priority used in row building.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (string value in values ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Used to turn a local finding into JSON so that it can be parsed back into a dictionary.
        /// </summary>
        private static string SerializeToJson(object payload)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            return serializer.Serialize(payload);
        }

        /// <summary>
        /// Writes under an "ai-review" folder in the user's local application data and returns the
        /// full path. The file name has one-second resolution, so two writes in the same second go
        /// to the same file and the later one overwrites.
        /// </summary>
        private static string WriteAiReviewJson(string json)
        {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelraLor", "ai-review");
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, "ai-review-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".json");
            File.WriteAllText(path, json ?? string.Empty, Encoding.UTF8);
            return path;
        }

        /// <summary>
        /// Same folder and timestamp scheme as WriteAiReviewJson, with a different prefix and .txt
        /// extension, so a request and its result written in the same second share a timestamp.
        /// </summary>
        private static string WriteAiReviewResult(string result)
        {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelraLor", "ai-review");
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, "ai-review-result-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt");
            File.WriteAllText(path, result ?? string.Empty, Encoding.UTF8);
            return path;
        }

        /// <summary>
        /// Cuts to length characters and adds "...", so "abcdef" with length 4 becomes "abcd...";
        /// the result can be three characters longer than length. Null returns empty.
        /// </summary>
        private static string Truncate(string value, int length)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= length)
            {
                return value ?? string.Empty;
            }

            return value.Substring(0, length) + "...";
        }

        /// <summary>
        /// Registers the six layer names used for evacuation markup, table lines and text, and AI
        /// review output, each with an ACI color index, so entities can be assigned to those
        /// layers.
        /// </summary>
        private void EnsureLayers()
        {
            _environment.LayerService.EnsureLayer(new CadLayerDefinition(EvacuationLayerName, 3));
            _environment.LayerService.EnsureLayer(new CadLayerDefinition(EvacuationTextLayerName, 2));
            _environment.LayerService.EnsureLayer(new CadLayerDefinition(TableLayerName, 7));
            _environment.LayerService.EnsureLayer(new CadLayerDefinition(TableTextLayerName, 7));
            _environment.LayerService.EnsureLayer(new CadLayerDefinition(AiReviewDefinitionLayerName, 1));
            _environment.LayerService.EnsureLayer(new CadLayerDefinition(AiReviewMarkerLayerName, 1));
        }

        /// <summary>
        /// Draws one table cell as a closed four-vertex polyline, going top-left, top-right,
        /// bottom-right, bottom-left, with zero bulge and width. The entity is appended to model
        /// space before it is registered with the transaction, and the transaction must be
        /// committed by the caller for it to persist.
        /// </summary>
        private static void AppendCell(BlockTableRecord modelSpace, Transaction transaction, double left, double bottom, double right, double top, string layerName, short colorIndex)
        {
            Polyline polyline = new Polyline();
            polyline.AddVertexAt(0, new Point2d(left, top), 0, 0, 0);
            polyline.AddVertexAt(1, new Point2d(right, top), 0, 0, 0);
            polyline.AddVertexAt(2, new Point2d(right, bottom), 0, 0, 0);
            polyline.AddVertexAt(3, new Point2d(left, bottom), 0, 0, 0);
            polyline.Closed = true;
            polyline.Layer = layerName;
            // ByAci sets an explicit index on the entity rather than inheriting the layer color.
            polyline.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
            modelSpace.AppendEntity(polyline);
            transaction.AddNewlyCreatedDBObject(polyline, true);
        }

        /// <summary>
        /// Places MText at the cell's center with MiddleCenter attachment, so the text stays
        /// centered whatever its line count. Wrap width is the cell width minus 80, at least 100,
        /// so width 600 gives 520 and width 150 gives 100.
        /// </summary>
        private static void AppendCenteredText(BlockTableRecord modelSpace, Transaction transaction, string text, double left, double bottom, double width, double height, double textHeight)
        {
            MText mtext = new MText();
            mtext.Layer = TableTextLayerName;
            mtext.Color = Color.FromColorIndex(ColorMethod.ByAci, 7);
            mtext.Location = new Point3d(left + width * 0.5, bottom + height * 0.5, 0);
            mtext.Attachment = AttachmentPoint.MiddleCenter;
            mtext.TextHeight = textHeight;
            mtext.Width = Math.Max(width - 80, 100);
            // The platform newline is replaced first so that "\r\n" becomes one \P paragraph break
            // instead of leaving a stray "\r"; any remaining "\n" is then converted too.
            mtext.Contents = (text ?? string.Empty).Replace(System.Environment.NewLine, "\\P").Replace("\n", "\\P");
            modelSpace.AppendEntity(mtext);
            transaction.AddNewlyCreatedDBObject(mtext, true);
        }

        /// <summary>
        /// Row height is the larger of minimumHeight and maxLines × textHeight × 1.65 + 220. For
        /// example, 3 lines at text height 250 give 3 × 412.5 + 220 = 1457.5. Only explicit breaks
        /// are counted, so values should already have gone through WrapTableText.
        /// </summary>
        private static double CalculateRowHeight(IReadOnlyList<string> values, IReadOnlyList<double> columnWidths, double textHeight, double minimumHeight)
        {
            int maxLines = 1;
            for (int index = 0; index < values.Count; index++)
            {
                int lines = CountWrappedLines(values[index]);
                if (lines > maxLines)
                {
                    maxLines = lines;
                }
            }

            double lineHeight = textHeight * 1.65;
            return Math.Max(minimumHeight, maxLines * lineHeight + 220.0);
        }

        /// <summary>
        /// Blank text counts as one line. Both \P and \n split lines, so "a\nb" gives 2 and a
        /// trailing break adds one empty line.
        /// </summary>
        private static int CountWrappedLines(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return 1;
            }

            return text.Replace("\\P", "\n").Split(new[] { '\n' }, StringSplitOptions.None).Length;
        }

        /// <summary>
        /// Inserts "\n" breaks by estimated width. The usable width is the cell width minus 160 (at
        /// least 100), divided by textHeight × 0.95 per unit, with a floor of 2 units. For width
        /// 3000 and height 250 that is 2840 / 237.5 ≈ 11.96 units: 11 CJK characters or 17 ordinary
        /// ASCII characters per line.
        /// </summary>
        private static string WrapTableText(string text, double width, double textHeight)
        {
            string normalized = (text ?? string.Empty).Replace("\\P", "\n").Replace(System.Environment.NewLine, "\n");
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return string.Empty;
            }

            double allowedWidth = Math.Max(width - 160, 100);
            double maxCharsPerLine = Math.Max(2, allowedWidth / (textHeight * 0.95));
            List<string> lines = new List<string>();
            foreach (string sourceLine in normalized.Split(new[] { '\n' }, StringSplitOptions.None))
            {
                string source = sourceLine ?? string.Empty;
                // Empty source lines are kept so that deliberate blank lines survive wrapping.
                if (source.Length == 0)
                {
                    lines.Add(string.Empty);
                    continue;
                }

                List<char> buffer = new List<char>();
                double unitCount = 0;
                foreach (char character in source)
                {
                    double charUnits = GetTextWidthUnits(character);
                    // The break happens before adding a character that would overflow. The Count
                    // check means a line is never emitted empty, even when a single character
                    // exceeds the limit.
                    if (buffer.Count > 0 && unitCount + charUnits > maxCharsPerLine)
                    {
                        lines.Add(new string(buffer.ToArray()));
                        buffer.Clear();
                        unitCount = 0;
                    }

                    buffer.Add(character);
                    unitCount += charUnits;

                    // Allows an early break after '/', '-' or either form of opening parenthesis
                    // once the line is at least 80% full, about 9.57 of 11.96 units in the example
                    // above.
                    if (character == '/' || character == '-' || character == '（' || character == '(')
                    {
                        if (unitCount >= maxCharsPerLine * 0.8)
                        {
                            lines.Add(new string(buffer.ToArray()));
                            buffer.Clear();
                            unitCount = 0;
                        }
                    }
                }

                if (buffer.Count > 0)
                {
                    lines.Add(new string(buffer.ToArray()));
                }
            }

            // Joined with "\n"; AppendCenteredText later turns these into MText paragraph breaks.
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Relative glyph width in the units WrapTableText measures. Narrow ASCII i, l and 1 count
        /// 0.45, W and M count 0.95, other ASCII characters count 0.7, and every non-ASCII
        /// character, CJK included, counts 1.0.
        /// </summary>
        private static double GetTextWidthUnits(char character)
        {
            if (character <= 127)
            {
                if (character == 'i' || character == 'l' || character == '1')
                {
                    return 0.45;
                }

                if (character == 'W' || character == 'M')
                {
                    return 0.95;
                }

                return 0.7;
            }

            return 1.0;
        }
    }
}
