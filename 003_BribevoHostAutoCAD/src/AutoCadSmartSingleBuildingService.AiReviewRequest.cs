/*
 * Builds Chinese-language review prompts around a drawing's JSON and posts them synchronously to a
 * chat-completions endpoint. It pulls the assistant text out of the reply and folds the plugin's
 * own rule findings and checked-item summary into that JSON. It then flattens the result into
 * AiReviewIssueRow rows for display. The prompt builders, SendAiReviewRequest,
 * MergeLocalReviewDataIntoAiResult and ParseAiReviewIssueRows each take a string the previous step
 * can produce. All JSON handling goes through JavaScriptSerializer's untyped form, where objects
 * come back as dictionaries and arrays as object[]. The small helpers at the end turn those values
 * into strings and flags tolerantly.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Bribevo.Cad.Abstractions;
using Bribevo.Core;

namespace Bribevo.Host.AutoCAD
{
    internal sealed partial class AutoCadSmartSingleBuildingService
    {
        /// <summary>
        /// Produces the strict prompt variant. The reply is asked to have an object-valued summary,
        /// issues with handle/component_type/standard_code/suggest, and need_manual_review as
        /// objects, which are the first-choice keys ParseAiReviewIssueRows looks for.
        /// </summary>
        private static string BuildStrictSingleBuildingAiReviewPrompt(AiReviewProvider provider, string drawingJson)
        {
            // The fixed rule text comes first and the drawing JSON last, so the model reads all
            // constraints before the data. A null provider contributes an empty display name
            // rather than failing.
            return "你是建筑专业施工图单体平面校审工程师，仅针对建筑单体平面图开展防火、疏散专项审查。\n" +
                   "硬性输出规则：只输出纯净标准JSON，禁止任何前置文字、思考过程、markdown、注释、额外说明。\n" +
                   "强制固定推理步骤必须严格按0→1→2→3→4执行，禁止打乱：\n" +
                   "步骤0：优先读取JSON顶层building_model。building_model是CAD插件整理出的建筑语义模型，包含project_info、rule_result、fire_compartments、spaces、doors、windows、stairs、walls、fire_walls、evacuation_paths、evacuation_calculation_rows、check_items、local_checks、local_rule_findings、unresolved_items；AI必须先基于该模型审查，再回查Entities作为底层证据。\n" +
                   "步骤1：读取JSON中的building_model.project_info或ProjectInfo/project_info，提取当前待审单体核心信息：单体功能类型、建筑高度、层数、耐火等级、自动灭火设施配置。重点区分：项目整体是精细化工园区，不等于当前单体是生产建筑；生产规范只适用于生产类单体，附属民用单体独立使用民用建筑规范。\n" +
                   "步骤2：根据当前单体功能锁定专属可用规范集合，严格遵守适用边界。\n" +
                   "步骤3：逐项校验构件判定前置条件：插件预计算尺寸、enclosed_rooms拓扑、构件所属单体空间；只要插件本地成功算出measured_metrics有效尺寸值，不论原始图元是块、单线、非闭合图形，均允许AI引用该数据审图；信息缺失直接划入need_manual_review，禁止强行推导结论。\n" +
                   "步骤4：采用锁定的规范条文与客观数据比对，区分强制性条文与一般条文，生成审图结论。\n" +
                   "单体功能-规范匹配清单和适用边界：\n" +
                   "1. 精细化工生产单体（生产车间、原料仓库、装置建筑）：优先GB 51283-2020《精细化工企业工程设计防火标准》；无相关条文，依次采用GB 55037-2022、GB 50016-2014（2018版）。该规范不可用于厂区宿舍、办公楼、门卫、食堂等民用附属单体。\n" +
                   "2. 集体宿舍单体（员工宿舍、集体宿舍）：优先JGJ 36-2016《宿舍建筑设计规范》；无条文依次GB 55037、GB 50016。\n" +
                   "3. 办公建筑单体：优先JGJ/T 67-2019《办公建筑设计标准》；无条文依次GB 55037、GB 50016。\n" +
                   "4. 住宅单体：优先GB 50096-2011（2019版）《住宅设计规范》；无条文依次GB 55037、GB 50016。\n" +
                   "5. 普通丙/丁/戊类厂房、普通仓库（非精细化工）：基准GB 55037-2022，配套GB 50016-2014（2018版）。\n" +
                   "6. 学校、医院、商业、老年人照料等公共建筑单体：有对应单体专项建筑规范优先专项规范；无专项规范执行GB 55037、GB 50016。\n" +
                   "规范冲突规则：同一空间同一要求，专项建筑标准严于通用防火规范时从严执行；专项无明确规定，依次采用GB 55037、GB 50016；GB 51251-2017仅当JSON明确存在排烟风道、排烟口构件数据时方可启用；严禁使用论坛、自媒体、征求意见稿、废止规范、图集解读。\n" +
                   "数据使用刚性约束：所有门洞宽度、窗洞宽度、梯段净宽、平台进深、通道距离仅采信JSON插件预计算measured_metrics，禁止解析原始坐标或包围盒自行几何测算；当实体dimension_judgement_allowed=true且measured_metrics中对应指标大于0时，视为已有本地预计算尺寸，不得再以“缺少预计算尺寸”作为人工复核理由；JSON对应指标为0或缺失时才归入need_manual_review。\n" +
                   "dimension_judgement_allowed字段定义：dimension_judgement_allowed=是否允许AI使用该构件的measured_metrics进行规范尺寸校验；该字段不代表图元图形是否完好闭合，也不区分原始图元是块、单线、非闭合线条或非闭合多段线。逐个读取每个构件的dimension_judgement_allowed字段：true表示可以使用该构件measured_metrics内所有有效数值开展防火疏散审查；false表示该构件无可靠测量数据，不能进行尺寸判定。局部少量false只能针对单个构件输出need_manual_review警告，不得影响其他true构件审查。\n" +
                   "整体人工复核准入规则：读取JSON中的dimension_judgement_summary.global_manual_review_allowed。只有该字段为true，才允许输出handle=null、component_type=整体、space_name=【无法判定】这类整份图纸人工复核条目；该字段为false时，严禁把整份图纸标记为整体无法判定，严禁看到部分非闭合图元就全盘判定无法审核。\n" +
                   "本地规则预检约束：JSON中的local_rule_findings为CAD插件本地按明确几何关系预计算出的审图发现项，必须原样纳入issues输出，不得忽略；其中防火墙门窗间距项已经由插件完成距离计算，AI不得再用坐标复算或否定本地测量值。\n" +
                   "building_model使用约束：fire_compartments、evacuation_calculation_rows、spaces、doors、windows、stairs、walls、fire_walls、evacuation_paths、check_items、local_checks、unresolved_items均为本次审图范围说明。check_items是最标准的逐项审查清单，AI必须逐条读取；status=FAIL的check_items必须进入issues，status=PASS的check_items应作为summary.checked_items或审查通过项，不得当作问题。AI必须在summary.checked_items或key_note中复述已检查类别和未能检查项；不得在building_model.local_checks显示已检查某项时宣称未检查该项。\n" +
                   "拓扑约束：房间、楼梯间围合边界、门窗连通关系唯一采信enclosed_rooms；enclosed_rooms由CAD本地插件根据用户特殊定义或闭合空间本地计算生成。禁止依靠原始坐标猜测楼梯间、疏散路径；仅当enclosed_rooms为空、缺失或对应构件无法归属任何空间时，相关疏散判定划入need_manual_review。\n" +
                   "构件约束：严格按照layer_role和LayerRoles区分墙体/门/窗/楼梯/柱，不得依靠图形外观猜测构件功能。\n" +
                   "特殊定义约束：JSON中的special_definitions为用户在CAD中手动框选或点选形成的语义定义，可用于确认走廊范围、防火墙、避难走道、扩大前室等空间或构件身份；但special_definitions中的坐标和范围只用于空间归属辅助，禁止AI据此自行计算宽度、距离、面积等尺寸结论。\n" +
                   "图元形态约束：墙体、门窗、楼梯常可能是线、块或非闭合多段线；只要dimension_judgement_allowed=true且measured_metrics中对应指标大于0，必须把该插件预计算尺寸作为可用审图证据，不得再因原始图元是块、单线、非闭合图形或geometry_state不是完整闭合而归入need_manual_review。dimension_judgement_allowed=false只表示该构件当前没有可供AI做规范尺寸校验的可靠measured_metrics，不表示图元闭合质量结论。\n" +
                   "楼梯特殊约束：楼梯常由线、块、非闭合多段线组成，不要求单个楼梯图元geometry_state=完整闭合；当楼梯实体具有space_name=楼梯间、semantic_space_confirmed=true或enclosed_rooms中stair_handles包含该句柄时，空间归属已由用户定义或本地拓扑确认，禁止仅因楼梯图元非闭合写入need_manual_review。楼梯尺寸只允许采信measured_metrics；若stair_flight_clear_width_mm或stair_platform_depth_mm大于0，必须视为已有本地预计算尺寸。\n" +
                   "空间约束：规范条文有明确适用空间范围（楼梯间、走道、居室）时，必须核对构件所属空间，禁止跨空间套用条文。\n" +
                   "issues确凿违规准入门槛，所有条件必须同时满足：JSON包含构件预计算尺寸；enclosed_rooms拓扑完整，可确认构件所在空间与连通关系；当前单体功能清晰并正确锁定规范集合；规范条文全部前置适用条件、空间约束均可在JSON内找到对应佐证，无未知豁免条款。任意一条不满足，禁止放入issues；但不得把已有本地预计算尺寸的块、单线、非闭合图元仅因图元形态排除出issues。\n" +
                   "need_manual_review划入规则：缺少预计算尺寸；缺少enclosed_rooms拓扑；图元断线、重叠、轮廓残缺且没有本地预计算尺寸；规范条文存在例外、豁免条件但JSON无佐证；无法确定构件所在空间；无法区分当前单体类型或存在错用规范风险。dimension_judgement_allowed=false的局部构件必须写明具体handle；禁止在dimension_judgement_summary.global_manual_review_allowed=false时输出整体无法判定。\n" +
                   "输出JSON固定结构：{\"summary\":{\"target_building_info\":\"复述当前待审单体完整参数（单体功能、高度、层数、耐火等级）\",\"project_overall_info\":\"项目整体信息\",\"applied_standard_list\":\"本次单体审图启用的全部规范清单\",\"audit_scope\":\"审查构件范围：墙体、门、窗、楼梯、柱\",\"total_issues\":0,\"mandatory_issue_count\":0,\"total_need_review\":0,\"key_note\":\"本系统无本地规则引擎；缺失尺寸、拓扑信息无法生成确定性结论，最终必须人工核对施工图纸原件\"},\"issues\":[{\"handle\":\"图元唯一句柄\",\"component_type\":\"构件类型\",\"space_name\":\"构件所在空间（楼梯间/走道/房间）\",\"is_mandatory_clause\":true,\"objective_fact\":\"仅复述JSON客观数据，禁止推测\",\"problem\":\"违规描述\",\"measured_value\":\"插件预计算尺寸\",\"standard_code\":\"规范编号+条文号\",\"standard_content\":\"规范条文完整原文\",\"suggest\":\"整改建议\"}],\"need_manual_review\":[{\"handle\":\"构件句柄，无构件填写null\",\"component_type\":\"构件类型\",\"space_name\":\"构件所在空间，未知填写【无法判定】\",\"uncertain_reason\":\"精准写明缺失哪一项信息导致无法得出确定性结论\"}]}。\n" +
                   "额外强制禁令：禁止把厂区项目属性等同于单体属性；禁止用生产建筑规范审核厂区附属民用单体；禁止断章取义忽略条文适用建筑类型和空间范围；禁止虚构房间功能、疏散路线、墙体耐火极限；输出内容只能是标准JSON。\n" +
                   $"供应商={provider?.DisplayName ?? string.Empty}。\n" +
                   $"CAD审图JSON如下：\n{drawingJson}";
        }

        /// <summary>
        /// Produces the lighter prompt variant. Its reply schema differs: summary is a plain
        /// string, issues use severity/category/object_handles/clause_number/standard_name/fix, and
        /// need_manual_review is a list of strings. The parser reaches these through its fallback
        /// keys.
        /// </summary>
        private static string BuildAiReviewPrompt(AiReviewProvider provider, string drawingJson)
        {
            // Mixes Chinese and English instructions. Like the strict variant, it ends with the
            // provider name and the raw drawing JSON.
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
                   "如果证据不足，必须写入need_manual_review，不要编造结论。" +
                   $"供应商={provider?.DisplayName ?? string.Empty}。\nCAD审图JSON如下：\n{drawingJson}";
        }

        /// <summary>
        /// Blocks the calling thread until the HTTP round trip finishes. It returns the assistant
        /// message text, or the whole response body when no text can be extracted, and throws on
        /// any non-success status.
        /// </summary>
        private static string SendAiReviewRequest(string endpoint, string model, string apiKey, string prompt)
        {
            using (var client = new System.Net.Http.HttpClient())
            {
                // A fixed 180-second limit; when it is exceeded, HttpClient cancels the send and
                // the resulting exception propagates to the caller.
                client.Timeout = TimeSpan.FromSeconds(180);
                // The endpoint is normalized first, so callers may pass either a base URL or the
                // full chat-completions path.
                using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, NormalizeChatEndpoint(endpoint)))
                {
                    // TryAddWithoutValidation adds the bearer token verbatim; a null key still
                    // yields the header value "Bearer ".
                    request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiKey);
                    request.Headers.TryAddWithoutValidation("Accept", "application/json");
                    request.Headers.TryAddWithoutValidation("User-Agent", "BRIBEVO-AIReview/1.0");
                    request.Content = new System.Net.Http.StringContent(
                        BuildOpenAiRequestJson(model, prompt),
                        Encoding.UTF8,
                        "application/json");
                    // GetAwaiter().GetResult() waits synchronously, so an exception from the send
                    // surfaces directly instead of wrapped in an AggregateException.
                    var response = client.SendAsync(request).GetAwaiter().GetResult();
                    var responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    // The body is read before this check so that the thrown message can carry the
                    // server's error text along with the numeric status and reason.
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new InvalidOperationException("AI审图接口调用失败: " + (int)response.StatusCode + " " + response.ReasonPhrase + "\r\n" + responseText);
                    }

                    // Falling back to the raw body keeps replies in an unexpected shape visible to
                    // later steps instead of turning them into an empty result.
                    var assistantText = ExtractOpenAiAssistantText(responseText);
                    return string.IsNullOrWhiteSpace(assistantText) ? responseText : assistantText;
                }
            }
        }

        /// <summary>
        /// Appends the chat-completions path unless it is already present. Example: " api/v1/ " is
        /// trimmed to "api/v1" and becomes "api/v1/chat/completions"; "api/v1/chat/completions/"
        /// loses its trailing slash and is returned unchanged.
        /// </summary>
        private static string NormalizeChatEndpoint(string endpoint)
        {
            // Trimming the trailing slashes first prevents a double slash when the suffix is
            // appended; a null endpoint becomes just "/chat/completions".
            var normalized = (endpoint ?? string.Empty).Trim().TrimEnd('/');
            if (normalized.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase))
            {
                return normalized;
            }

            return normalized + "/chat/completions";
        }

        /// <summary>
        /// Serializes a request body with the model name, a low temperature of 0.2 for repeatable
        /// output, and two messages. A fixed system message restates the JSON-only and
        /// no-self-measuring rules, and the user message holds the full prompt.
        /// </summary>
        private static string BuildOpenAiRequestJson(string model, string prompt)
        {
            // MaxJsonLength is raised to int.MaxValue because the prompt embeds the whole drawing
            // JSON, which can exceed the serializer's much smaller default limit.
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var payload = new Dictionary<string, object>
            {
                ["model"] = model,
                ["temperature"] = 0.2,
                ["messages"] = new object[]
                {
                    new Dictionary<string, object>
                    {
                        // The system role carries a short copy of the core constraints, so they
                        // apply even if the long user prompt is truncated or diluted.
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

            return serializer.Serialize(payload);
        }

        /// <summary>
        /// Walks choices[0].message.content of a chat-completions reply. It returns an empty string
        /// at the first missing or wrongly typed level, so only well-formed replies yield text.
        /// </summary>
        private static string ExtractOpenAiAssistantText(string responseJson)
        {
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            // The `as` cast gives null when the top-level JSON is an array or scalar, which the
            // next check treats the same as a missing key.
            var root = serializer.DeserializeObject(responseJson) as IDictionary<string, object>;
            object choicesValue;
            if (root == null || !root.TryGetValue("choices", out choicesValue))
            {
                return string.Empty;
            }

            // JavaScriptSerializer deserializes JSON arrays as object[], which is why that type is
            // tested here.
            var choices = choicesValue as object[];
            if (choices == null || choices.Length == 0)
            {
                return string.Empty;
            }

            // Only the first choice is read; any further choices are ignored.
            var firstChoice = choices[0] as IDictionary<string, object>;
            object messageValue;
            if (firstChoice == null || !firstChoice.TryGetValue("message", out messageValue))
            {
                return string.Empty;
            }

            var message = messageValue as IDictionary<string, object>;
            object contentValue;
            if (message == null || !message.TryGetValue("content", out contentValue) || contentValue == null)
            {
                return string.Empty;
            }

            // ToString is used because content could in principle be a non-string value; a plain
            // string comes back unchanged.
            return contentValue.ToString();
        }

        /// <summary>
        /// Rewrites the AI's JSON so the local data is authoritative. It overwrites checked_items,
        /// adds local_rule_findings_count, prepends each local finding not already present, and
        /// recomputes total_issues and mandatory_issue_count. It returns the original text
        /// untouched whenever it cannot parse or rebuild the JSON.
        /// </summary>
        private static string MergeLocalReviewDataIntoAiResult(string responseText, AiReviewPayload payload)
        {
            // With no payload there is nothing to merge, and a null response is normalized to an
            // empty string so callers never receive null.
            if (string.IsNullOrWhiteSpace(responseText) || payload == null)
            {
                return responseText ?? string.Empty;
            }

            // The model may wrap its JSON in prose or fences, so only the outermost braces are
            // taken. Note that the returned merged text then replaces that surrounding prose.
            var json = ExtractJsonBlock(responseText);
            if (string.IsNullOrWhiteSpace(json))
            {
                return responseText;
            }

            // Any parse or serialization failure falls to the catch below, so a malformed AI reply
            // degrades to the unmerged text rather than an exception.
            try
            {
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var root = serializer.DeserializeObject(json) as IDictionary<string, object>;
                if (root == null)
                {
                    return responseText;
                }

                // A missing or non-object summary, such as the plain string the lighter prompt
                // asks for, is replaced by a new empty object so the local fields can still be
                // written.
                IDictionary<string, object> summary = null;
                object summaryValue;
                if (root.TryGetValue("summary", out summaryValue))
                {
                    summary = summaryValue as IDictionary<string, object>;
                }

                if (summary == null)
                {
                    summary = new Dictionary<string, object>();
                    root["summary"] = summary;
                }

                // checked_items is always replaced with text built from the local payload,
                // discarding whatever the model wrote under that key.
                summary["checked_items"] = BuildCheckedItemsText(payload.Entities, payload.special_definitions);
                // Counts are stored as invariant-culture strings; BuildAiReviewSummaryRow later
                // parses them back with int.TryParse.
                summary["local_rule_findings_count"] = (payload.local_rule_findings?.Count ?? 0).ToString(CultureInfo.InvariantCulture);

                object issuesValue;
                // A missing or non-array issues value starts an empty list, so local findings are
                // still added.
                var issues = root.TryGetValue("issues", out issuesValue) ? issuesValue as object[] : null;
                var issueList = issues == null ? new List<object>() : issues.ToList();
                // Deduplication key is handle plus "|" plus problem, compared case-insensitively.
                // For example, an AI issue with handle "1A" and problem "x" blocks a local finding
                // with handle "1a" and problem "X". A null handle or problem counts as empty on
                // both sides.
                var existingIssueKeys = new HashSet<string>(
                    issueList.OfType<IDictionary<string, object>>()
                        .Select(item => GetJsonValue(item, "handle") + "|" + GetJsonValue(item, "problem")),
                    StringComparer.OrdinalIgnoreCase);

                foreach (var finding in payload.local_rule_findings ?? new List<AiReviewLocalRuleFinding>())
                {
                    // Each finding is round-tripped through JSON so it becomes the same dictionary
                    // shape as the AI issues, letting status and is_mandatory_clause be read
                    // uniformly below.
                    var findingDict = serializer.DeserializeObject(SerializeToJson(finding)) as IDictionary<string, object>;
                    if (findingDict == null)
                    {
                        continue;
                    }

                    // HashSet.Add returns false for a key already seen, so a finding is skipped
                    // both when the AI already reported it and when an earlier finding had the
                    // same key.
                    var key = finding.handle + "|" + finding.problem;
                    if (existingIssueKeys.Add(key))
                    {
                        // Inserting at index 0 puts local findings ahead of AI issues but in
                        // reverse order: findings F1, F2 end up as F2, F1, followed by the AI's
                        // items.
                        issueList.Insert(0, findingDict);
                    }
                }

                // The issues are written back as an array so the serializer emits a JSON array
                // again.
                root["issues"] = issueList.ToArray();
                // Items whose status is PASS are not counted. Example: three issues, one with
                // status PASS, give total_issues "2".
                var totalIssues = issueList.OfType<IDictionary<string, object>>().Count(item => !string.Equals(GetJsonValue(item, "status"), "PASS", StringComparison.OrdinalIgnoreCase));
                // A mandatory issue needs a truthy is_mandatory_clause and a non-PASS status. A
                // JSON true deserializes to a bool whose ToString is "True", which GetJsonBool
                // accepts.
                var mandatoryIssues = issueList.OfType<IDictionary<string, object>>().Count(item => GetJsonBool(item, "is_mandatory_clause") && !string.Equals(GetJsonValue(item, "status"), "PASS", StringComparison.OrdinalIgnoreCase));
                summary["total_issues"] = totalIssues.ToString(CultureInfo.InvariantCulture);
                summary["mandatory_issue_count"] = mandatoryIssues.ToString(CultureInfo.InvariantCulture);

                // Serialization emits only the JSON; any text the model placed around the braces
                // is dropped.
                return serializer.Serialize(root);
            }
            catch
            {
                // Swallowing the error keeps the review usable: the caller still gets the model's
                // reply, just without the local merge.
                return responseText;
            }
        }

        /// <summary>
        /// Flattens a review reply into display rows in a fixed order: one summary row if a summary
        /// key exists, then one row per issue object, then one row per manual-review entry. Both
        /// prompt schemas are accepted because each field falls back through alternative key names.
        /// </summary>
        public static List<AiReviewIssueRow> ParseAiReviewIssueRows(string responseText)
        {
            var rows = new List<AiReviewIssueRow>();
            // Empty or non-JSON input yields an empty list, never null.
            if (string.IsNullOrWhiteSpace(responseText))
            {
                return rows;
            }

            var json = ExtractJsonBlock(responseText);
            if (string.IsNullOrWhiteSpace(json))
            {
                return rows;
            }

            // Errors are swallowed, so rows added before a failure are still returned and a later
            // malformed section only truncates the list.
            try
            {
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var root = serializer.DeserializeObject(json) as IDictionary<string, object>;
                if (root == null)
                {
                    return rows;
                }

                object summaryValue;
                if (root.TryGetValue("summary", out summaryValue))
                {
                    // The summary row is built even when the value is not an object;
                    // BuildAiReviewSummaryRow then supplies a fixed completion message.
                    rows.Add(BuildAiReviewSummaryRow(summaryValue));
                }

                object issuesValue;
                if (root.TryGetValue("issues", out issuesValue))
                {
                    var issues = issuesValue as object[];
                    if (issues != null)
                    {
                        foreach (var issue in issues)
                        {
                            var item = issue as IDictionary<string, object>;
                            if (item == null)
                            {
                                continue;
                            }

                            // A row is marked as passed only when it is both a local pre-check
                            // finding and has status PASS. Every other item becomes a
                            // mandatory-clause problem or an ordinary problem depending on
                            // is_mandatory_clause.
                            var status = GetJsonValue(item, "status");
                            var source = GetJsonValue(item, "source");
                            // Each field takes the first non-blank of its candidate keys. For
                            // example, Handle reads handle, then object_handles, which
                            // GetJsonValue joins with "、" when it is an array, and then handles.
                            rows.Add(new AiReviewIssueRow
                            {
                                RowType = string.Equals(source, "本地规则预检", StringComparison.OrdinalIgnoreCase) && string.Equals(status, "PASS", StringComparison.OrdinalIgnoreCase)
                                    ? "审查通过"
                                    : (GetJsonBool(item, "is_mandatory_clause") ? "强条问题" : "问题"),
                                Handle = FirstNonEmpty(GetJsonValue(item, "handle"), GetJsonValue(item, "object_handles"), GetJsonValue(item, "handles")),
                                ComponentType = FirstNonEmpty(GetJsonValue(item, "component_type"), GetJsonValue(item, "category")),
                                SpaceName = GetJsonValue(item, "space_name"),
                                ObjectiveFact = GetJsonValue(item, "objective_fact"),
                                Problem = FirstNonEmpty(GetJsonValue(item, "problem"), GetJsonValue(item, "objective_fact")),
                                MeasuredValue = FirstNonEmpty(GetJsonValue(item, "measured_value"), GetJsonValue(item, "measured_metrics")),
                                ClauseNumber = FirstNonEmpty(GetJsonValue(item, "standard_code"), GetJsonValue(item, "clause_number"), GetJsonValue(item, "basis")),
                                StandardName = FirstNonEmpty(GetJsonValue(item, "standard_content"), GetJsonValue(item, "standard_name"), GetJsonValue(item, "standard")),
                                Suggest = FirstNonEmpty(GetJsonValue(item, "suggest"), GetJsonValue(item, "fix"))
                            });
                        }
                    }
                }

                // Manual-review entries may be objects or plain strings. Non-null entries always
                // produce a row, and ClauseNumber and Suggest get fixed texts.
                object reviewValue;
                if (root.TryGetValue("need_manual_review", out reviewValue))
                {
                    var reviews = reviewValue as object[];
                    if (reviews != null)
                    {
                        foreach (var review in reviews)
                        {
                            // A string entry from the lighter schema is not a dictionary, so item
                            // is null and the entry's own text becomes the problem description.
                            var item = review as IDictionary<string, object>;
                            rows.Add(new AiReviewIssueRow
                            {
                                RowType = "人工复核",
                                Handle = item == null ? string.Empty : FirstNonEmpty(GetJsonValue(item, "handle"), GetJsonValue(item, "object_handles"), GetJsonValue(item, "handles")),
                                ComponentType = item == null ? string.Empty : GetJsonValue(item, "component_type"),
                                SpaceName = item == null ? string.Empty : GetJsonValue(item, "space_name"),
                                Problem = item == null
                                    ? "需人工复核：" + (review?.ToString() ?? string.Empty)
                                    : "需人工复核：" + FirstNonEmpty(GetJsonValue(item, "uncertain_reason"), GetJsonValue(item, "reason")),
                                ClauseNumber = "人工复核",
                                StandardName = item == null ? string.Empty : FirstNonEmpty(GetJsonValue(item, "component_type"), GetJsonValue(item, "space_name")),
                                Suggest = "补充图纸证据后复核"
                            });
                        }
                    }
                }
            }
            catch
            {
            }

            return rows;
        }

        /// <summary>
        /// Builds the single overall row. It states the issue and manual-review counts, appends the
        /// local findings count and the checked items when present, and chooses its suggestion from
        /// whether any issue count is positive.
        /// </summary>
        private static AiReviewIssueRow BuildAiReviewSummaryRow(object summaryValue)
        {
            // A non-object summary, such as the plain string from the lighter prompt, gets a fixed
            // row that reports nothing returned, regardless of the issues list.
            var summaryDict = summaryValue as IDictionary<string, object>;
            if (summaryDict == null)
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

            var totalIssues = GetJsonValue(summaryDict, "total_issues");
            var totalReview = GetJsonValue(summaryDict, "total_need_review");
            var auditScope = GetJsonValue(summaryDict, "audit_scope");
            var appliedStandards = GetJsonValue(summaryDict, "applied_standard_list");
            var keyNote = GetJsonValue(summaryDict, "key_note");
            var checkedItems = GetJsonValue(summaryDict, "checked_items");
            var ruleFindings = GetJsonValue(summaryDict, "local_rule_findings_count");
            var conclusion = "AI审图完成";
            // Counts are mentioned only when at least one of the two totals is present; a missing
            // one is shown as "0".
            if (!string.IsNullOrWhiteSpace(totalIssues) || !string.IsNullOrWhiteSpace(totalReview))
            {
                conclusion += "：问题项 " + (string.IsNullOrWhiteSpace(totalIssues) ? "0" : totalIssues) + "，人工复核项 " + (string.IsNullOrWhiteSpace(totalReview) ? "0" : totalReview) + "。";
                if (!string.IsNullOrWhiteSpace(ruleFindings))
                {
                    conclusion += "本地规则预检问题项 " + ruleFindings + "。";
                }
            }
            else
            {
                conclusion += "，未返回问题项或人工复核项。";
            }
            // checked_items is appended directly after the count sentence with no separator.
            if (!string.IsNullOrWhiteSpace(checkedItems))
            {
                conclusion += checkedItems;
            }

            int issueCount;
            int mandatoryCount;
            // Non-numeric or missing counts parse as false. Example: total_issues "0" and
            // mandatory_issue_count "" give no issues, so the no-confirmed-problem suggestion is
            // chosen; total_issues "2" selects the fix-and-recheck text.
            var hasIssues = (int.TryParse(totalIssues, NumberStyles.Integer, CultureInfo.InvariantCulture, out issueCount) && issueCount > 0)
                || (int.TryParse(GetJsonValue(summaryDict, "mandatory_issue_count"), NumberStyles.Integer, CultureInfo.InvariantCulture, out mandatoryCount) && mandatoryCount > 0);
            // When present, the audit scope and applied standards reuse the SpaceName and
            // ClauseNumber columns; otherwise they fall back to the whole-drawing and
            // review-complete labels.
            return new AiReviewIssueRow
            {
                RowType = "审查结论",
                ComponentType = "整体",
                SpaceName = string.IsNullOrWhiteSpace(auditScope) ? "全图" : auditScope,
                Problem = conclusion,
                ClauseNumber = string.IsNullOrWhiteSpace(appliedStandards) ? "审查完成" : appliedStandards,
                StandardName = keyNote,
                Suggest = hasIssues ? "存在问题项，按问题项整改后复核。" : "暂无确凿问题，按图纸原件归档复核。"
            };
        }

        /// <summary>
        /// Takes the span from the first '{' to the last '}' inclusive, without checking that the
        /// braces balance. Example: "Result: {\"a\":1} end" yields "{\"a\":1}".
        /// </summary>
        private static string ExtractJsonBlock(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            // If the last '}' does not come after the first '{', such as "} {", there is no block
            // and an empty string is returned.
            var start = text.IndexOf('{');
            var end = text.LastIndexOf('}');
            if (start < 0 || end <= start)
            {
                return string.Empty;
            }

            return text.Substring(start, end - start + 1);
        }

        /// <summary>
        /// Reads a key as display text. A missing key, a null value or a blank key name gives an
        /// empty string, and arrays are joined with "、" after dropping null or blank items.
        /// Example: ["A", null, "B"] gives "A、B".
        /// </summary>
        private static string GetJsonValue(IDictionary<string, object> dict, string key)
        {
            object value;
            if (dict == null || string.IsNullOrWhiteSpace(key) || !dict.TryGetValue(key, out value) || value == null)
            {
                return string.Empty;
            }

            // JavaScriptSerializer yields object[] for JSON arrays; nested objects inside an array
            // fall through to their type's ToString.
            var array = value as object[];
            if (array != null)
            {
                return string.Join("、", array.Select(item => item == null ? string.Empty : item.ToString()).Where(item => !string.IsNullOrWhiteSpace(item)));
            }

            return value.ToString();
        }

        /// <summary>
        /// Treats "true" in any case, "1" and "是" as true and everything else, including missing
        /// keys, as false. A deserialized bool prints as "True" and so passes the case-insensitive
        /// match.
        /// </summary>
        private static bool GetJsonBool(IDictionary<string, object> dict, string key)
        {
            var value = GetJsonValue(dict, key);
            return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "是", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, or an empty string when none
        /// qualifies or the array itself is null.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (var value in values ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Uses the same unlimited MaxJsonLength as the other serializers here, so large findings
        /// serialize without hitting the default size limit.
        /// </summary>
        private static string SerializeToJson(object payload)
        {
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer
            {
                MaxJsonLength = int.MaxValue
            };
            return serializer.Serialize(payload);
        }
    }
}
