using System.Collections.Generic;
using Ixsazo.Mail.Common;
using Archives;
using StringTables;

namespace Ixsazo.Mail.MailApi
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Cryptography.Pkcs;
    using System.Threading.Tasks;

    /// <summary>
    /// 责任：高度仿真 MapiMessage 行为的邮件实体，统一管理 PST 物理属性映射与 .msg 容器。
    /// </summary>
    public class OutlookMessage : IMailApiMessageItem
    {
        /// <summary>
        /// Holds signed content produced by AttachSignature. RemoveSignature clears it, and
        /// ToMailMessage applies it when it is not null.
        /// </summary>
        private byte[] _signatureData;

        /// <summary>
        /// Keeps the signed content of a detached signature read from MIME, as AttachSignature does.
        /// </summary>
        internal void SetSignedContent(byte[] content) => _signatureData = content;
        /// <summary>
        /// 核心属性：主题
        /// </summary>
        public string Subject
        {
            get
            {
                string subj = GetStringProperty(0x0037001Fu)
                              ?? GetStringProperty(0x0037001Eu)
                              ?? string.Empty;
                // 清除 MAPI 或 Outlook 内部由控制字符（如 \x01, \x02）引导的主题噪声
                if (!string.IsNullOrEmpty(subj))
                {
                    // Leading control characters \x01 to \x04 and spaces are removed on every
                    // read. The stored value keeps them, so Properties and this getter can differ.
                    subj = subj.TrimStart('\x01', '\x02', '\x03', '\x04', ' ');
                }
                return subj;
            }
            set => SetProperty(new MailApiProperty(0x0037001Fu, value));
        }

        /// <summary>
        /// 核心属性：正文
        /// </summary>
        public string Body
        {
            get
            {
                // Only the Unicode body is read as a string here: GetStringProperty would also take
                // String8 bytes and read them as UTF-16.
                string body = _properties.TryGetValue(0x1000001Fu, out var unicodeBody) ? unicodeBody.GetString() : null;
                if (!string.IsNullOrEmpty(body)) return body;
                // Falls back to the String8 body read as raw bytes, so the decoder can apply the
                // stored code page.
                byte[] rawBody = GetBinaryProperty(0x1000001Eu);
                if (rawBody != null && rawBody.Length > 0)
                {
                    // The 0x3FDE0003 code page is used only when it is positive. 0 or a missing
                    // value passes null, which leaves the choice of encoding to CharsetDetector.
                    int codepage = GetInt32Property(0x3FDE0003u, 0);
                    return CharsetDetector.DecodeString8(rawBody, codepage > 0 ? codepage : (int?)null);
                }
                // Last resort when the String8 body is held as text rather than bytes.
                return GetStringProperty(0x1000001Eu) ?? string.Empty;
            }
            set => SetProperty(new MailApiProperty(0x1000001Fu, value));
        }

        /// <summary>
        /// 核心属性：正文（HTML 格式）
        /// </summary>
        public string BodyHtml
        {
            get
            {
                // The binary HTML tag is read first, so a value written by the setter below (UTF-8
                // bytes) takes precedence over any string-typed HTML properties.
                byte[] rawHtml = GetBinaryProperty(0x10130102u);
                if (rawHtml != null && rawHtml.Length > 0)
                {
                    int codepage = GetInt32Property(0x3FDE0003u, 0);
                    return CharsetDetector.DecodeHtml(rawHtml, codepage > 0 ? codepage : (int?)null);
                }
                // String forms of the HTML body are consulted only when no non-empty binary HTML
                // exists.
                return GetStringProperty(0x10130102u)
                       ?? GetStringProperty(0x1013001Eu)
                       ?? GetStringProperty(0x1013001Fu)
                       ?? string.Empty;
            }
            set
            {
                if (value != null)
                    SetProperty(new MailApiProperty(0x10130102u, Encoding.UTF8.GetBytes(value)));
                else
                    RemoveProperty(0x10130102u);
            }
        }

        /// <summary>
        /// 核心属性：条目 ID（二进制形式）
        /// </summary>
        public byte[] EntryIdBytes
        {
            get
            {
                // Returns null, not an empty array, when the entry ID is missing or is stored as a
                // string.
                if (_properties.TryGetValue(0x0FFF0102u, out var prop) && prop.Value is byte[] b)
                    return b;
                return null;
            }
            set
            {
                // Null and an empty array both remove the property, so the getter never returns an
                // empty array set through this path.
                if (value != null && value.Length > 0)
                    SetProperty(new MailApiProperty(0x0FFF0102u, value));
                else
                    RemoveProperty(0x0FFF0102u);
            }
        }

        /// <summary>
        /// 核心属性：条目 ID（Base64 字符串形式）
        /// </summary>
        public string EntryId
        {
            get
            {
                if (_properties.TryGetValue(0x0FFF0102u, out var prop))
                {
                    if (prop.Value is byte[] b)
                        return Convert.ToBase64String(b);

                    if (prop.Value is string s)
                    {
                        // Hex 字符串，转 Base64
                        if (s.Length >= 48 && !s.Contains('=') && !s.Contains('+') && !s.Contains('/'))
                        {
                            try { return Convert.ToBase64String(Convert.FromHexString(s.Trim())); } catch { }
                        }
                        return s;
                    }
                }
                return string.Empty;
            }
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    string trimmed = value.Trim();
                    byte[] binData = null;
                    // Only an exact 48-character string is tried as hex (24 bytes). Anything else
                    // is tried as Base64. If both fail, the text is stored as a string property
                    // under the same tag, which the getter then returns as is.
                    if (trimmed.Length == 48 && !trimmed.Contains('=') && !trimmed.Contains('+') && !trimmed.Contains('/'))
                    {
                        try { binData = Convert.FromHexString(trimmed); } catch { }
                    }
                    if (binData == null)
                    {
                        try { binData = Convert.FromBase64String(trimmed); } catch { }
                    }
                    if (binData != null)
                        SetProperty(new MailApiProperty(0x0FFF0102u, binData));
                    else
                        SetProperty(new MailApiProperty(0x0FFF0102u, value));
                }
                else
                {
                    RemoveProperty(0x0FFF0102u);
                }
            }
        }
        
        // 访问别名，向后兼容现有代码
        public string EntryIdString
        {
            get => EntryId;
            set => EntryId = value;
        }

        /// <summary>
        /// 发件人简称
        /// </summary>
        public string SenderRepresentativeName
        {
            get => SenderName;
            set => SenderName = value;
        }

        /// <summary>
        /// 从内部 Entry ID 中提取节点 ID (NID)
        /// </summary>
        public uint NodeId
        {
            get
            {
                // Returns 0 when there is no entry ID or it does not parse, so 0 means "no node".
                if (MailApiEntryId.TryParseString(EntryId, out uint nid, out _))
                    return nid;
                return 0;
            }
            set
            {
                // A value whose low 5 bits are zero goes through PstConstants.MakeMessageNid. A
                // value with any of those bits set is taken as a finished NID. For example, 0x20
                // is converted, while 0x24 is used unchanged.
                uint nid = (value & 0x1F) == 0 ? PstConstants.MakeMessageNid(value) : value;
                // 默认分配的 Store GUID 为 Guid.Empty
                EntryId = MailApiEntryId.CreateString(nid, Guid.Empty);
            }
        }

        /// <summary>
        /// 核心属性：RTF 正文 / Core property: RTF body
        /// </summary>
        public string BodyRtf
        {
            get
            {
                var data = GetBinaryProperty(0x10090102u);
                // A missing property yields an empty string; present data is always passed through
                // RtfCompression.Decompress.
                if (data == null) return string.Empty;
                return RtfCompression.Decompress(data);
            }
            set
            {
                if (value != null)
                    SetProperty(new MailApiProperty(0x10090102u, RtfCompression.Compress(value, true)));
                else
                    RemoveProperty(0x10090102u);
            }
        }

        /// <summary>
        /// 核心属性：发件者显示名
        /// </summary>
        public string SenderName
        {
            // Falls back to the sent-representing name (0x0042) when no sender name is stored.
            // SentRepresentingName falls back the other way.
            get => GetStringProperty(0x0C1A001Fu) ?? GetStringProperty(0x0042001Fu) ?? string.Empty;
            set => SetProperty(new MailApiProperty(0x0C1A001Fu, value));
        }

        /// <summary>
        /// 核心属性：发件人邮箱
        /// </summary>
        public string SenderEmailAddress
        {
            // Falls back to the sent-representing address (0x0065) when no sender address is
            // stored.
            get => GetStringProperty(0x0C1F001Fu) ?? GetStringProperty(0x0065001Fu) ?? string.Empty;
            set => SetProperty(new MailApiProperty(0x0C1F001Fu, value));
        }

        // 访问别名，向后兼容现有代码
        public string SenderEmail
        {
            get => SenderEmailAddress;
            set => SenderEmailAddress = value;
        }

        /// <summary>
        /// 核心属性：邮件类型/类名（如 IPM.Note, IPM.Appointment）
        /// </summary>
        public string MessageClass
        {
            // If no class is stored, the same default the constructor writes is reported.
            get => GetStringProperty(0x001A001Fu) ?? StringTable.exe();
            set => SetProperty(new MailApiProperty(0x001A001Fu, value));
        }

        /// <summary>
        /// 根据邮件类别（MessageClass）识别此项目的实际类型
        /// </summary>
        public MailApiItemType SupportedType
        {
            get
            {
                // Prefixes are compared case-insensitively and in this order, so the first match
                // wins. Any class that matches none of them is treated as a plain message.
                string cls = MessageClass ?? string.Empty;
                if (cls.StartsWith(StringTable.fjz(), StringComparison.OrdinalIgnoreCase)) return MailApiItemType.Contact;
                if (cls.StartsWith(StringTable.fjx(), StringComparison.OrdinalIgnoreCase) || cls.StartsWith(StringTable.ftw(), StringComparison.OrdinalIgnoreCase)) return MailApiItemType.Calendar;
                if (cls.StartsWith(StringTable.ftx(), StringComparison.OrdinalIgnoreCase)) return MailApiItemType.Task;
                if (cls.StartsWith(StringTable.fty(), StringComparison.OrdinalIgnoreCase) || cls.StartsWith(StringTable.ftz(), StringComparison.OrdinalIgnoreCase)) return MailApiItemType.Note;
                if (cls.StartsWith(StringTable.fka(), StringComparison.OrdinalIgnoreCase)) return MailApiItemType.DistList;
                return MailApiItemType.Message;
            }
        }

        /// <summary>
        /// 获取底层的邮件消息（因自身已是 OutlookMessage，直接返回自身）
        /// </summary>
        public OutlookMessage GetUnderlyingMessage() => this;

        /// <summary>
        /// 转换为对应的 MAPI 消息项类型
        /// </summary>
        public IMailApiMessageItem ToMapiMessageItem()
        {
            // The wrappers are built over this same instance, and a plain message returns itself
            // rather than a copy.
            return SupportedType switch
            {
                MailApiItemType.Contact => new MailApiContact(this),
                MailApiItemType.Calendar => new MailApiCalendar(this),
                MailApiItemType.Task => new MailApiTask(this),
                MailApiItemType.Note => new MailApiNote(this),
                MailApiItemType.DistList => new MailApiDistributionList(this),
                _ => this
            };
        }

        /// <summary>
        /// 强制扩并并转换为包装模型：MapiContact
        /// </summary>
        public MailApiContact ToContact() => new MailApiContact(this);

        /// <summary>
        /// 强制扩展并转换为包装模型：MapiCalendar
        /// </summary>
        public MailApiCalendar ToCalendar() => new MailApiCalendar(this);

        /// <summary>
        /// 强制扩展并转换为包装模型：MapiTask
        /// </summary>
        public MailApiTask ToTask() => new MailApiTask(this);

        /// <summary>
        /// 强制扩展并转换为包装模型：MapiNote
        /// </summary>
        public MailApiNote ToNote() => new MailApiNote(this);

        /// <summary>
        /// 强制扩展并转换为包装模型：MapiDistributionList
        /// </summary>
        public MailApiDistributionList ToDistributionList() => new MailApiDistributionList(this);
        /// <summary>
        /// 邮件重要性 / Message importance
        /// </summary>
        public MailApiImportance Importance
        {
            // Defaults to 1 when no importance property is stored.
            get => (MailApiImportance)GetInt32Property(0x00170003u, 1);
            set => SetProperty(new MailApiProperty(0x00170003u, (int)value));
        }

        /// <summary>
        /// 邮件状态标志位 / Message status flags
        /// </summary>
        public MailApiMessageFlags Flags
        {
            get
            {
                // HasAttachment is added on read whenever attachments exist, even if the stored
                // value lacks it. Because of this, assigning Flags from its own getter persists
                // the bit.
                var f = (MailApiMessageFlags)GetInt32Property(0x0E070003u, 0);
                if (Attachments.Count > 0)
                    f |= MailApiMessageFlags.HasAttachment;
                return f;
            }
            set => SetProperty(new MailApiProperty(0x0E070003u, (int)value));
        }

        /// <summary>
        /// 发件客户端提交时间
        /// </summary>
        public DateTime? ClientSubmitTime
        {
            get => GetDateTimeProperty(0x00390040u);
            // A null time writes 0 instead of removing the property. This is the same for every
            // DateTime setter below.
            set => SetProperty(new MailApiProperty(0x00390040u, value?.ToFileTimeUtc() ?? 0));
        }

        /// <summary>
        /// 邮件进入服务器的时间
        /// </summary>
        public DateTime? DeliveryTime
        {
            get => GetDateTimeProperty(0x0E060040u);
            set => SetProperty(new MailApiProperty(0x0E060040u, value?.ToFileTimeUtc() ?? 0));
        }

        /// <summary>
        /// 核心元数据：互联网全局唯一标识 / Internet message ID
        /// </summary>
        public string InternetMessageId
        {
            get => GetStringProperty(0x1035001Fu) ?? GetStringProperty(0x1035001Eu) ?? string.Empty;
            set => SetProperty(new MailApiProperty(0x1035001Fu, value));
        }

        /// <summary>
        /// 核心元数据：对应邮件 ID
        /// </summary>
        public string InReplyTo
        {
            get => GetStringProperty(0x1042001Fu) ?? GetStringProperty(0x1042001Eu) ?? string.Empty;
            set => SetProperty(new MailApiProperty(0x1042001Fu, value));
        }

        /// <summary>
        /// 会话标题 / Conversation topic
        /// </summary>
        public string ConversationTopic
        {
            get => GetStringProperty(0x0070001Fu) ?? string.Empty;
            set => SetProperty(new MailApiProperty(0x0070001Fu, value));
        }

        /// <summary>
        /// 会话标识索引 / Conversation index
        /// </summary>
        public byte[] ConversationIndex
        {
            get => GetBinaryProperty(0x00710102u);
            set => SetProperty(new MailApiProperty(0x00710102u, value));
        }

        /// <summary>
        /// Internet 传输头原始字符串 / Transport message headers
        /// </summary>
        public string TransportMessageHeaders
        {
            get => GetStringProperty(0x007D001Fu) ?? GetStringProperty(0x007D001Eu) ?? string.Empty;
            set => SetProperty(new MailApiProperty(0x007D001Fu, value));
        }

        /// <summary>
        /// 邮件优先级 / Message priority
        /// </summary>
        public int Priority
        {
            get => GetInt32Property(0x00260003u, 0);
            set => SetProperty(new MailApiProperty(0x00260003u, value));
        }

        /// <summary>
        /// 邮件敏感级别 / Message sensitivity
        /// </summary>
        public int Sensitivity
        {
            get => GetInt32Property(0x00360003u, 0);
            set => SetProperty(new MailApiProperty(0x00360003u, value));
        }

        /// <summary>
        /// 发件人 SMTP 电子邮件地址 / Sender SMTP address
        /// </summary>
        public string SenderSmtpAddress
        {
            get => GetStringProperty(0x39FE001Fu) ?? SenderEmailAddress;
            set => SetProperty(new MailApiProperty(0x39FE001Fu, value));
        }

        /// <summary>
        /// 代表发件人姓名 / Sent representing name
        /// </summary>
        public string SentRepresentingName
        {
            get => GetStringProperty(0x0042001Fu) ?? SenderName;
            set => SetProperty(new MailApiProperty(0x0042001Fu, value));
        }

        /// <summary>
        /// 代表发件人邮箱 / Sent representing email address
        /// </summary>
        public string SentRepresentingEmailAddress
        {
            get => GetStringProperty(0x0065001Fu) ?? SenderEmailAddress;
            set => SetProperty(new MailApiProperty(0x0065001Fu, value));
        }

        /// <summary>
        /// 回复地址字符串 / Reply-To list string
        /// </summary>
        public string ReplyTo
        {
            get => GetStringProperty(0x0050001Fu) ?? string.Empty;
            set => SetProperty(new MailApiProperty(0x0050001Fu, value));
        }

        /// <summary>
        /// 消息创建时间 / Creation time
        /// </summary>
        public DateTime? CreationTime
        {
            get => GetDateTimeProperty(0x30070040u);
            set => SetProperty(new MailApiProperty(0x30070040u, value?.ToFileTimeUtc() ?? 0));
        }

        /// <summary>
        /// 消息最后修改时间 / Last modification time
        /// </summary>
        public DateTime? LastModificationTime
        {
            get => GetDateTimeProperty(0x30080040u);
            set => SetProperty(new MailApiProperty(0x30080040u, value?.ToFileTimeUtc() ?? 0));
        }

        /// <summary>
        /// 收件人显示字符串（To）/ To display string
        /// </summary>
        public string DisplayTo => string.Join(StringTable.fmi(), Recipients.Where(r => r.RecipientType == MailApiRecipientType.To).Select(r => r.DisplayName));

        /// <summary>
        /// 收件人显示字符串（Cc）/ Cc display string
        /// </summary>
        public string DisplayCc => string.Join(StringTable.fmi(), Recipients.Where(r => r.RecipientType == MailApiRecipientType.Cc).Select(r => r.DisplayName));

        /// <summary>
        /// 收件人显示字符串（Bcc）/ Bcc display string
        /// </summary>
        public string DisplayBcc => string.Join(StringTable.fmi(), Recipients.Where(r => r.RecipientType == MailApiRecipientType.Bcc).Select(r => r.DisplayName));

        /// <summary>
        /// 收件人列表
        /// </summary>
        public List<MailApiRecipient> Recipients => _recipients;

        /// <summary>
        /// 附件列表
        /// </summary>
        public List<MailApiAttachment> Attachments => _attachments;

        /// <summary>
        /// 原始 MAPI 属性字典
        /// </summary>
        public IReadOnlyDictionary<uint, MailApiProperty> Properties => _properties;

        /// <summary>
        /// 按 uint Tag 直接索引属性值，仿真原生 MAPI indexer
        /// </summary>
        /// <param name="tag">MAPI tag</param>
        public object this[uint tag]
        {
            // A missing tag reads as null, and assigning null removes the tag, so "null" and
            // "absent" are one state here.
            get => _properties.TryGetValue(tag, out var prop) ? prop.Value : null;
            set
            {
                if (value != null)
                    SetProperty(new MailApiProperty(tag, value));
                else
                    RemoveProperty(tag);
            }
        }

        /// <summary>检查属性是否存在</summary>
        public bool HasProperty(uint tag) => _properties.ContainsKey(tag);

        /// <summary>通过 tag 与对象赋值属性</summary>
        public void SetProperty(uint tag, object value)
        {
            if (value != null)
                SetProperty(new MailApiProperty(tag, value));
            else
                RemoveProperty(tag);
        }

        /// <summary>
        /// 初始化 MAPI 邮件实例
        /// </summary>
        public OutlookMessage()
        {
            // A new message always carries a class, Normal importance and a delivery time of the
            // current UTC time.
            MessageClass = StringTable.exe();
            Importance = MailApiImportance.Normal;
            DeliveryTime = DateTime.UtcNow;
        }

        /// <summary>
        /// 基于发件、收件与正文构建
        /// </summary>
        public OutlookMessage(string from, string to, string subject, string body)
            : this()
        {
            SenderEmailAddress = from;
            // The address doubles as the display name because this constructor takes no separate
            // name.
            SenderName = from;
            Subject = subject;
            Body = body;

            // A blank "to" adds no recipient. Otherwise one To recipient is added, with the same
            // text as address and name.
            if (!string.IsNullOrWhiteSpace(to))
            {
                _recipients.Add(new MailApiRecipient(to, to, MailApiRecipientType.To));
            }
        }

        #region Property API

        /// <summary>
        /// 存储 MAPI 风格属性 / Core Property Dictionary
        /// </summary>
        private readonly Dictionary<uint, MailApiProperty> _properties = new Dictionary<uint, MailApiProperty>();

        /// <summary>
        /// 物理收件人列表 / Recipient List
        /// </summary>
        private readonly List<MailApiRecipient> _recipients = new List<MailApiRecipient>();

        /// <summary>
        /// 附件列表 / Attachment List
        /// </summary>
        private readonly List<MailApiAttachment> _attachments = new List<MailApiAttachment>();

        /// <summary>
        /// 设置原生 MAPI 属性 / Set native MAPI property
        /// </summary>
        /// <param name="property">属性对象 / property object</param>
        public void SetProperty(MailApiProperty property)
        {
            if (property == null) throw new ArgumentNullException(StringTable.fjj());
            // A later property with the same tag replaces the earlier one, so each tag holds at
            // most one value.
            _properties[property.Tag] = property;
        }

        /// <summary>
        /// 获取 MAPI 属性 / Get native MAPI property
        /// </summary>
        /// <param name="tag">MAPI 属性编号 / property tag</param>
        /// <returns>返回属性对象 / Returns property object</returns>
        public MailApiProperty GetProperty(uint tag) => _properties.TryGetValue(tag, out var prop) ? prop : null;

        /// <summary>
        /// 尝试获取属性 / Try to get property
        /// </summary>
        /// <param name="tag">属性编号 / property tag</param>
        /// <param name="property">返回的属性 / returned property</param>
        public bool TryGetProperty(uint tag, out MailApiProperty property) => _properties.TryGetValue(tag, out property);

        /// <summary>
        /// 移除 MAPI 属性 / Remove MAPI property
        /// </summary>
        /// <param name="tag">属性编号 / property tag</param>
        public void RemoveProperty(uint tag)
        {
            _properties.Remove(tag);
        }

        /// <summary>
        /// 获取字符串属性 / Get string property
        /// </summary>
        /// <param name="tag">属性编号 / property tag</param>
        /// <returns>返回字符串 / Returns string</returns>
        public string GetStringProperty(uint tag)
        {
            // A value that is present but null or empty counts as missing, so the lookup goes on
            // to the alternate type instead of returning "".
            if (_properties.TryGetValue(tag, out var prop))
            {
                string str = prop.GetString();
                if (!string.IsNullOrEmpty(str)) return str;
            }
            
            // 兼容 String8(0x1E) 与 Unicode(0x1F) 两种字符串类型
            uint altTag = (tag & 0xFFFF0000) | 0x1E;
            if (_properties.TryGetValue(altTag, out var altProp))
            {
                string str = altProp.GetString();
                if (!string.IsNullOrEmpty(str)) return str;
            }
            
            uint appTag = (tag & 0xFFFF0000) | 0x1F;
            if (_properties.TryGetValue(appTag, out var appProp))
            {
                string str = appProp.GetString();
                if (!string.IsNullOrEmpty(str)) return str;
            }
            // Null (not empty) is returned only when no form of the id has text. Getters rely on
            // this to chain "??" fallbacks.
            return null;
        }

        /// <summary>
        /// 获取 Int32 属性 / Get Int32 property
        /// </summary>
        /// <param name="tag">属性编号 / property tag</param>
        /// <param name="defaultValue">默认值 / default value</param>
        /// <returns>返回 32 位整数 / Returns 32-bit integer</returns>
        public int GetInt32Property(uint tag, int defaultValue = 0) => _properties.TryGetValue(tag, out var prop) ? prop.GetInt32(defaultValue) : defaultValue;

        /// <summary>
        /// 获取可空 Int32 属性 / Get nullable Int32 property
        /// </summary>
        /// <param name="tag">属性编号 / property tag</param>
        /// <returns>返回可空整数 / Returns nullable integer</returns>
        public int? GetNullableInt32Property(uint tag) => _properties.TryGetValue(tag, out var prop) ? prop.GetInt32(0) : (int?)null;

        /// <summary>
        /// 获取布尔属性 / Get boolean property
        /// </summary>
        /// <param name="tag">属性编号 / property tag</param>
        /// <returns>返回可空布尔 / Returns nullable boolean</returns>
        public bool? GetBooleanProperty(uint tag) => _properties.TryGetValue(tag, out var prop) ? prop.GetBoolean(false) : (bool?)null;

        /// <summary>
        /// 获取双精度浮点属性 / Get double property
        /// </summary>
        /// <param name="tag">属性编号 / property tag</param>
        /// <returns>返回可空双精度 / Returns nullable double</returns>
        public double? GetDoubleProperty(uint tag) => _properties.TryGetValue(tag, out var prop) ? prop.GetDouble(0d) : (double?)null;

        /// <summary>
        /// 获取二进制属性 / Get binary property
        /// </summary>
        /// <param name="tag">属性编号 / property tag</param>
        /// <returns>返回字节数组 / Returns byte array</returns>
        public byte[] GetBinaryProperty(uint tag) => _properties.TryGetValue(tag, out var prop) ? prop.GetBinary() : null;

        /// <summary>
        /// 获取 DateTime 属性 / Get DateTime property
        /// </summary>
        /// <param name="tag">属性编号 / property tag</param>
        /// <returns>返回可空本地时间 / Returns nullable local time</returns>
        public DateTime? GetDateTimeProperty(uint tag) => _properties.TryGetValue(tag, out var prop) ? prop.GetDateTime() : (DateTime?)null;

        #endregion

        #region EML (MIME) I/O & Builder

        /// <summary>
        /// 导出为完整的 RFC 822/MIME EML 格式 / Export to full RFC 822/MIME EML format
        /// </summary>
        /// <returns>返回 EML 字符串 / returns EML string</returns>
        public string ToEml()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"{StringTable.fet()}{SenderEmailAddress}");
            if (!string.IsNullOrWhiteSpace(DisplayTo))
                sb.AppendLine($"{StringTable.feu()}{DisplayTo}");
            if (!string.IsNullOrWhiteSpace(DisplayCc))
                sb.AppendLine($"{StringTable.fev()}{DisplayCc}");
            sb.AppendLine($"{StringTable.few()}{Subject}");
            sb.AppendLine($"{StringTable.fex()}{(DeliveryTime ?? DateTime.UtcNow).ToString(StringTable.fey())}");
            
            if (!string.IsNullOrWhiteSpace(InternetMessageId))
                sb.AppendLine($"{StringTable.fez()}{InternetMessageId}");
            
            sb.AppendLine(StringTable.ffa());

            // A single text part is written only when there are no attachments and no HTML.
            // Otherwise a multipart body is built.
            if (Attachments.Count == 0 && string.IsNullOrWhiteSpace(BodyHtml))
            {
                sb.AppendLine(StringTable.ffl());
                sb.AppendLine(StringTable.ffm());
                sb.AppendLine();
                sb.AppendLine(Body);
            }
            else
            {
                // A new GUID gives every export a different boundary, so two exports of the same
                // message are not byte-identical.
                string boundary = StringTable.ffn() + Guid.NewGuid().ToString(StringTable.fdz());
                sb.AppendLine($"{StringTable.ffo()}{boundary}{StringTable.fdw()}");
                sb.AppendLine();

                // Plain text and HTML are written as sibling parts under the one boundary, so each
                // part is skipped when blank.
                if (!string.IsNullOrWhiteSpace(Body))
                {
                    sb.AppendLine($"{StringTable.fff()}{boundary}");
                    sb.AppendLine(StringTable.ffl());
                    sb.AppendLine(StringTable.ffm());
                    sb.AppendLine();
                    sb.AppendLine(Body);
                }

                if (!string.IsNullOrWhiteSpace(BodyHtml))
                {
                    sb.AppendLine($"{StringTable.fff()}{boundary}");
                    sb.AppendLine(StringTable.ffq());
                    sb.AppendLine(StringTable.ffm());
                    sb.AppendLine();
                    sb.AppendLine(BodyHtml);
                }

                foreach (var att in Attachments)
                {
                    // The name falls back from FileName to DisplayName to a fixed default, so
                    // every attachment part gets a name.
                    string fName = !string.IsNullOrWhiteSpace(att.FileName) ? att.FileName : (!string.IsNullOrWhiteSpace(att.DisplayName) ? att.DisplayName : StringTable.fau());
                    sb.AppendLine($"{StringTable.fff()}{boundary}");
                    sb.AppendLine($"{StringTable.ffr()}{att.MimeTag}{StringTable.ffs()}{fName}{StringTable.fdw()}");
                    sb.AppendLine(StringTable.ffh());
                    sb.AppendLine($"{StringTable.fft()}{fName}{StringTable.fdw()}");
                    sb.AppendLine();
                    // Data is written as one unwrapped Base64 line.
                    sb.AppendLine(Convert.ToBase64String(att.Data));
                }

                // The closing delimiter adds the trailing marker after the boundary, which
                // ParseMultipart skips when reading back.
                sb.AppendLine($"{StringTable.fff()}{boundary}{StringTable.fff()}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// 从标准 RFC 822/MIME EML 加载
        /// </summary>
        /// <param name="emlContent">EML 字符串内容</param>
        /// <returns></returns>
        public static OutlookMessage FromEml(string emlContent)
        {
            // Blank or whitespace-only input throws instead of returning an empty message.
            if (string.IsNullOrWhiteSpace(emlContent)) throw new ArgumentException(StringTable.fob(), nameof(emlContent));

            var msg = new OutlookMessage();
            using var reader = new StringReader(emlContent);
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string currentHeader = null;

            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // The first blank line ends the header block, and the rest of the reader becomes
                // the body.
                if (string.IsNullOrWhiteSpace(line))
                    break;

                // A line starting with a space or tab continues the previous header. Before any
                // header exists it falls through and is parsed as a normal line.
                if (line.Length > 0 && (line[0] == ' ' || line[0] == '\t'))
                {
                    // 头部折叠缩进续行
                    if (currentHeader != null)
                    {
                        headers[currentHeader] += StringTable.ffx() + line.Trim();
                        continue;
                    }
                }

                int colIdx = line.IndexOf(':');
                if (colIdx > 0)
                {
                    string key = line.Substring(0, colIdx).Trim();
                    string val = line.Substring(colIdx + 1).Trim();
                    // A repeated header name overwrites the earlier value, so only the last
                    // occurrence is kept. Lines without a colon are ignored.
                    headers[key] = val;
                    currentHeader = key;
                }
            }

            if (headers.TryGetValue(StringTable.fcz(), out var from))
            {
                msg.SenderEmailAddress = ExtractEmailAddress(from);
                msg.SenderName = ExtractDisplayName(from);
            }

            if (headers.TryGetValue(StringTable.fan(), out var to))
            {
                // Addresses are split on both ';' and ',', and empty pieces are dropped.
                foreach (string rawTo in to.Split(new[] { ';', ',' }))
                {
                    string cleanTo = rawTo.Trim();
                    if (string.IsNullOrEmpty(cleanTo)) continue;
                    msg.Recipients.Add(new MailApiRecipient(ExtractEmailAddress(cleanTo), ExtractDisplayName(cleanTo), MailApiRecipientType.To));
                }
            }

            if (headers.TryGetValue(StringTable.fao(), out var cc))
            {
                foreach (string rawCc in cc.Split(new[] { ';', ',' }))
                {
                    string cleanCc = rawCc.Trim();
                    if (string.IsNullOrEmpty(cleanCc)) continue;
                    msg.Recipients.Add(new MailApiRecipient(ExtractEmailAddress(cleanCc), ExtractDisplayName(cleanCc), MailApiRecipientType.Cc));
                }
            }

            if (headers.TryGetValue(StringTable.fcy(), out var subj))
                msg.Subject = subj;

            if (headers.TryGetValue(StringTable.fdc(), out var msgId))
                msg.InternetMessageId = msgId;

            // The date is kept only if DateTime.TryParse accepts it. Otherwise the constructor's
            // current-time value stays.
            if (headers.TryGetValue(StringTable.ffy(), out var dateStr) && DateTime.TryParse(dateStr, out var parsedDate))
                msg.DeliveryTime = parsedDate;

            string bodyContent = reader.ReadToEnd();
            // A missing Content-Type falls back to a default value from the string table.
            string contentTypeHeader = headers.TryGetValue(StringTable.fef(), out var ctVal) ? ctVal : StringTable.ffz();
            string boundary = ExtractParameter(contentTypeHeader);

            // With a boundary the body is split into parts. Without one, the whole body becomes
            // either HTML or plain text, depending on the content type.
            if (!string.IsNullOrEmpty(boundary))
            {
                ParseMultipart(bodyContent, boundary, msg);
            }
            else
            {
                if (contentTypeHeader.IndexOf(StringTable.fgd(), StringComparison.OrdinalIgnoreCase) >= 0)
                    msg.BodyHtml = bodyContent.TrimEnd();
                else
                    msg.Body = bodyContent.TrimEnd();
            }

            return msg;
        }

        private static string ExtractParameter(string val)
        {
            int bIdx = val.IndexOf(StringTable.fgo(), StringComparison.OrdinalIgnoreCase);
            if (bIdx < 0) return null;
            // Skips 9 characters past the match, so this relies on the searched token being
            // exactly 9 characters long.
            string sub = val.Substring(bIdx + 9).Trim();
            // A quoted value ends at the next quote, even if it contains ';'. An unquoted value
            // ends at the first ';'.
            if (sub.StartsWith(StringTable.fdw()) && sub.Length > 1)
            {
                int close = sub.IndexOf('"', 1);
                if (close > 0) return sub.Substring(1, close - 1);
            }
            int semi = sub.IndexOf(';');
            if (semi > 0) sub = sub.Substring(0, semi);
            return sub.Trim();
        }

        private static void ParseMultipart(string body, string boundary, OutlookMessage msg)
        {
            string sep = StringTable.fff() + boundary;
            string[] parts = body.Split(new[] { sep }, StringSplitOptions.None);

            foreach (string part in parts)
            {
                // Leading line breaks are trimmed so the header reader sees the part headers
                // first. The preamble and closing-marker pieces are skipped below.
                string cleanPart = part.TrimStart('\r', '\n');
                if (string.IsNullOrWhiteSpace(cleanPart)) continue;
                if (cleanPart.Trim() == StringTable.fff()) continue;

                using var reader = new StringReader(cleanPart);
                var partHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string currentHeader = null;

                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line))
                        break;

                    if (line.Length > 0 && (line[0] == ' ' || line[0] == '\t'))
                    {
                        if (currentHeader != null)
                        {
                            partHeaders[currentHeader] += StringTable.ffx() + line.Trim();
                            continue;
                        }
                    }

                    int colIdx = line.IndexOf(':');
                    if (colIdx > 0)
                    {
                        string key = line.Substring(0, colIdx).Trim();
                        string val = line.Substring(colIdx + 1).Trim();
                        partHeaders[key] = val;
                        currentHeader = key;
                    }
                }

                string partBody = reader.ReadToEnd().TrimStart('\r', '\n');
                string pContentType = partHeaders.TryGetValue(StringTable.fef(), out var ctVal) ? ctVal : StringTable.ffz();
                string pDisposition = partHeaders.TryGetValue(StringTable.fua(), out var dispVal) ? dispVal : null;
                string pEncoding = partHeaders.TryGetValue(StringTable.fub(), out var encVal) ? encVal : null;

                // A nested multipart is parsed recursively into the same message, so its bodies
                // and attachments flatten into this one.
                string subBoundary = ExtractParameter(pContentType);
                if (!string.IsNullOrEmpty(subBoundary))
                {
                    ParseMultipart(partBody, subBoundary, msg);
                    continue;
                }

                // The file name is looked up in the disposition first, then as a content-type
                // parameter.
                string fileName = ExtractParameter(pDisposition ?? StringTable.etx(), StringTable.fuc()) ?? ExtractParameter(pContentType, StringTable.exp());

                // A part counts as an attachment when the disposition contains the attachment
                // token or any file name was found. Only the remaining parts can set a body.
                if ((pDisposition != null && pDisposition.IndexOf(StringTable.fby(), StringComparison.OrdinalIgnoreCase) >= 0) 
                    || !string.IsNullOrEmpty(fileName))
                {
                    if (fileName == null) fileName = StringTable.fau();

                    byte[] attData;
                    if (string.Equals(pEncoding?.Trim(), StringTable.ewn(), StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // Line breaks are removed before decoding because Base64 bodies are
                            // usually wrapped.
                            attData = Convert.FromBase64String(partBody.Replace(StringTable.fop(), StringTable.etx()).Replace(StringTable.fin(), StringTable.etx()).Trim());
                        }
                        catch
                        {
                            // Undecodable Base64 is kept as the UTF-8 bytes of the raw text
                            // instead of failing the whole load.
                            attData = Encoding.UTF8.GetBytes(partBody);
                        }
                    }
                    else
                    {
                        attData = Encoding.UTF8.GetBytes(partBody);
                    }

                    // Only the media type before the first ';' is kept as the MIME tag.
                    string mimeTag = pContentType.Split(';')[0].Trim();
                    msg.Attachments.Add(new MailApiAttachment(fileName, attData, mimeTag));
                }
                else
                {
                    // When several text or HTML parts occur, the last one parsed overwrites the
                    // earlier ones.
                    if (pContentType.IndexOf(StringTable.fgd(), StringComparison.OrdinalIgnoreCase) >= 0)
                        msg.BodyHtml = partBody.TrimEnd();
                    else if (pContentType.IndexOf(StringTable.ffz(), StringComparison.OrdinalIgnoreCase) >= 0)
                        msg.Body = partBody.TrimEnd();
                }
            }
        }

        private static string ExtractParameter(string val, string paramName)
        {
            // The offset assumes the string appended to paramName is one character long.
            int pIdx = val.IndexOf(paramName + StringTable.fhj(), StringComparison.OrdinalIgnoreCase);
            if (pIdx < 0) return null;
            string sub = val.Substring(pIdx + paramName.Length + 1).Trim();
            if (sub.StartsWith(StringTable.fdw()) && sub.Length > 1)
            {
                int close = sub.IndexOf('"', 1);
                if (close > 0) return sub.Substring(1, close - 1);
            }
            int semi = sub.IndexOf(';');
            if (semi > 0) sub = sub.Substring(0, semi);
            return sub.Trim();
        }

        private static string ExtractEmailAddress(string raw)
        {
            int lt = raw.IndexOf('<');
            int gt = raw.IndexOf('>');
            // The address inside '<' and '>' is used only when both are present in that order.
            // Otherwise the whole trimmed text is the address.
            if (lt >= 0 && gt > lt)
                return raw.Substring(lt + 1, gt - lt - 1).Trim();
            return raw.Trim();
        }

        private static string ExtractDisplayName(string raw)
        {
            int lt = raw.IndexOf('<');
            // lt > 0 means a value starting with '<' has no name part, so the whole trimmed text
            // is returned as the name.
            if (lt > 0)
                return raw.Substring(0, lt).Trim(' ', '"', '\'');
            return raw.Trim();
        }

        #endregion

        #region OOML Shortcut APIs

        /// <summary>
        /// 添加附件 / Add an attachment
        /// </summary>
        /// <param name="fileName">文件名 / filename</param>
        /// <param name="data">数据流 / data bytes</param>
        /// <param name="mimeTag">MIME 类型 / mime type</param>
        public void AddAttachment(string fileName, byte[] data, string mimeTag = null)
        {
            AddAttachment(new MailApiAttachment(fileName, data, mimeTag));
        }

        /// <summary>
        /// 添加附件 / Add attachment instance
        /// </summary>
        /// <param name="attachment">附件实例 / attachment instance</param>
        public void AddAttachment(MailApiAttachment attachment)
        {
            // Null throws instead of adding an empty slot.
            if (attachment == null) throw new ArgumentNullException(StringTable.fby());
            _attachments.Add(attachment);
            // Setting the flag through Flags also persists it in the stored property.
            Flags |= MailApiMessageFlags.HasAttachment;
        }

        /// <summary>
        /// 按文件名移除附件 / Remove attachment by filename
        /// </summary>
        /// <param name="fileName">文件名 / filename</param>
        /// <returns>是否移除 / success</returns>
        public bool RemoveAttachment(string fileName)
        {
            // Only the first case-insensitive match is removed; duplicates with the same name
            // stay.
            var att = Attachments.FirstOrDefault(a => string.Equals(a.FileName, fileName, StringComparison.OrdinalIgnoreCase));
            bool removed = att != null && Attachments.Remove(att);
            // The flag is cleared only when no attachments remain, whether or not anything was
            // removed.
            if (Attachments.Count == 0)
                Flags &= ~MailApiMessageFlags.HasAttachment;
            return removed;
        }

        /// <summary>
        /// 移除指定附件实例 / Remove attachment instance
        /// </summary>
        /// <param name="attachment">附件实例 / attachment instance</param>
        /// <returns>是否移除 / success</returns>
        public bool RemoveAttachment(MailApiAttachment attachment)
        {
            bool removed = Attachments.Remove(attachment);
            if (Attachments.Count == 0)
                Flags &= ~MailApiMessageFlags.HasAttachment;
            return removed;
        }

        /// <summary>
        /// 添加收件人 / Add a recipient
        /// </summary>
        /// <param name="emailAddress">邮箱地址 / email address</param>
        /// <param name="displayName">显示名称 / display name</param>
        /// <param name="type">收件人类型 / recipient type</param>
        public void AddRecipient(string emailAddress, string displayName = "", MailApiRecipientType type = MailApiRecipientType.To)
        {
            _recipients.Add(new MailApiRecipient(emailAddress, displayName, type));
        }

        /// <summary>
        /// 添加收件人实例 / Add recipient instance
        /// </summary>
        /// <param name="recipient">收件人实例 / recipient instance</param>
        public void AddRecipient(MailApiRecipient recipient)
        {
            // Null throws instead of adding an empty slot.
            if (recipient == null) throw new ArgumentNullException(StringTable.fbw());
            _recipients.Add(recipient);
        }

        /// <summary>
        /// 按邮箱地址移除收件人 / Remove recipient by email address
        /// </summary>
        /// <param name="emailAddress">邮箱地址 / email address</param>
        /// <returns>是否移除 / success</returns>
        public bool RemoveRecipient(string emailAddress)
        {
            // Only the first recipient with a matching address (ignoring case) is removed.
            var rec = Recipients.FirstOrDefault(r => string.Equals(r.EmailAddress, emailAddress, StringComparison.OrdinalIgnoreCase));
            return rec != null && Recipients.Remove(rec);
        }

        /// <summary>
        /// 移除指定收件人实例 / Remove recipient instance
        /// </summary>
        /// <param name="recipient">收件人实例 / recipient instance</param>
        /// <returns>是否移除 / success</returns>
        public bool RemoveRecipient(MailApiRecipient recipient)
        {
            return Recipients.Remove(recipient);
        }

        #endregion

        #region Structured Constructors & Serialization

        /// <summary>
        /// 检测给定路径或数据流是否为 OLE2 MSG 格式 / Quick check if file is OLE2 MSG format
        /// </summary>
        /// <param name="filePath">文件路径 / file path</param>
        /// <returns>是否为 MSG 格式 / true if file is MSG format</returns>
        public static bool IsMsgFormat(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return false;
            try
            {
                // FileShare.ReadWrite lets the probe open a file that another process has open for
                // writing.
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                return IsMsgFormat(fs);
            }
            catch
            {
                // Any I/O error is reported as "not MSG" rather than thrown.
                return false;
            }
        }

        /// <summary>
        /// 检测给定数据流是否为 OLE2 MSG 格式 / Quick check if stream is OLE2 MSG format
        /// </summary>
        /// <param name="stream">数据流 / data stream</param>
        /// <returns>是否为 MSG 格式 / true if stream is MSG format</returns>
        public static bool IsMsgFormat(Stream stream)
        {
            if (stream == null || !stream.CanRead) return false;
            // The start position is recorded so the probe can be undone for seekable streams. A
            // non-seekable stream loses the bytes read.
            long startPos = stream.CanSeek ? stream.Position : 0;
            try
            {
                byte[] header = new byte[8];
                // A short read counts as "not MSG", so streams under 8 bytes are rejected without
                // an exception.
                if (stream.Read(header, 0, 8) < 8) return false;

                for (int i = 0; i < 8; i++)
                {
                    if (header[i] != CompoundFileConstants.SignatureBytes[i]) return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // Restoring the position lets FromStream try TNEF and EML on the same stream after
                // this check.
                if (stream.CanSeek)
                {
                    stream.Position = startPos;
                }
            }
        }
        public static OutlookMessage Load(string filePath) => FromFile(filePath);

        /// <summary>
        /// 从指定物理文件加载消息 / Load a message from a physical file path
        /// </summary>
        /// <param name="filePath">文件路径 / file path</param>
        /// <returns>已加载的邮件消息对象 / loaded message</returns>
        public static OutlookMessage FromFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException(StringTable.fdr(), nameof(filePath));
            if (!File.Exists(filePath))
                throw new FileNotFoundException(StringTable.evz(), filePath);

            // Detection order matters. The MSG signature or extension wins, then TNEF, then the
            // EML extension, and only then the generic fallback.
            if (IsMsgFormat(filePath) || filePath.EndsWith(StringTable.euz(), StringComparison.OrdinalIgnoreCase))
            {
                return Ixsazo.Mail.Msg.MsgReader.FromFile(filePath);
            }

            if (IsTnef(filePath) || filePath.EndsWith(StringTable.evg(), StringComparison.OrdinalIgnoreCase) || filePath.EndsWith(StringTable.fud(), StringComparison.OrdinalIgnoreCase))
            {
                return LoadFromTnef(filePath);
            }

            if (filePath.EndsWith(StringTable.eub(), StringComparison.OrdinalIgnoreCase))
            {
                return FromEml(File.ReadAllText(filePath));
            }

            // 默认通过 MSG 读取器读取
            try
            {
                // Any other extension is tried as MSG first. Any exception from that reader falls
                // back to parsing the file as EML text.
                return Ixsazo.Mail.Msg.MsgReader.FromFile(filePath);
            }
            catch
            {
                // 自动回退到 EML 解析引擎
                return FromEml(File.ReadAllText(filePath));
            }
        }

        /// <summary>
        /// 从数据流加载消息 / Load a message from a data stream
        /// </summary>
        /// <param name="stream">输入数据流 / input stream</param>
        /// <returns>已加载的邮件消息对象 / loaded message</returns>
        public static OutlookMessage Load(Stream stream) => FromStream(stream);
        public static OutlookMessage FromStream(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(StringTable.etq());

            // The format probes below rewind the stream, so one that cannot seek is read into memory first.
            if (!stream.CanSeek)
            {
                var buffered = new MemoryStream();
                stream.CopyTo(buffered);
                buffered.Position = 0;
                stream = buffered;
            }

            if (IsMsgFormat(stream))
            {
                return Ixsazo.Mail.Msg.MsgReader.FromStream(stream);
            }

            if (IsTnef(stream))
            {
                return LoadFromTnef(stream);
            }

            // Reads the rest as UTF-8, with BOM detection and a default buffer. The stream stays
            // open for the caller.
            using var reader = new StreamReader(stream, Encoding.UTF8, true, -1, true);
            return FromEml(reader.ReadToEnd());
        }

        /// <summary>
        /// 加载 TNEF 包装消息并转换为 OutlookMessage / Load TNEF wrapped message
        /// </summary>
        /// <param name="filePath">TNEF 文件路径 / TNEF file path</param>
        /// <param name="options">加载选项 / load options</param>
        /// <returns>解析后的邮件消息 / parsed message</returns>
        public static OutlookMessage LoadFromTnef(string filePath, Ixsazo.Mail.Tnef.TnefLoadOptions options = null)
        {
            return Ixsazo.Mail.Tnef.TnefMessage.Load(filePath, options).ToMapiMessage();
        }

        /// <summary>
        /// 从数据流加载 TNEF 包装消息 / Load TNEF wrapped message from stream
        /// </summary>
        /// <param name="stream">TNEF 数据流 / TNEF stream</param>
        /// <param name="options">加载选项 / load options</param>
        /// <returns>解析后的邮件消息 / parsed message</returns>
        public static OutlookMessage LoadFromTnef(Stream stream, Ixsazo.Mail.Tnef.TnefLoadOptions options = null)
        {
            return Ixsazo.Mail.Tnef.TnefMessage.Load(stream, options).ToMapiMessage();
        }

        /// <summary>
        /// 检查指定文件是否为 TNEF/winmail 格式 / Check if a specified file is in TNEF/winmail format
        /// </summary>
        /// <param name="filePath">物理文件路径 / physical file path</param>
        /// <returns>是否为 TNEF 格式 / true if file is TNEF format</returns>
        public static bool IsTnef(string filePath) => Ixsazo.Mail.Tnef.TnefMessage.IsTnef(filePath);

        /// <summary>
        /// 检查指定数据流是否为 TNEF/winmail 格式 / Check if a data stream is in TNEF/winmail format
        /// </summary>
        /// <param name="stream">数据流 / data stream</param>
        /// <returns>是否为 TNEF 格式 / true if stream is TNEF format</returns>
        public static bool IsTnef(Stream stream) => Ixsazo.Mail.Tnef.TnefMessage.IsTnef(stream);

        /// <summary>
        /// 统一设置正文内容
        /// </summary>
        /// <param name="content">文本 / HTML / RTF</param>
        /// <param name="contentType">格式</param>
        /// <param name="compression">是否压缩（仅 RTF 生效）</param>
        public void SetBodyContent(string content, BodyContentType contentType, bool compression = true)
        {
            switch (contentType)
            {
                case BodyContentType.Html:
                    BodyHtml = content;
                    break;
                case BodyContentType.Rtf:
                    SetBodyRtf(content, compression);
                    break;
                default:
                    Body = content;
                    break;
            }
        }

        /// <summary>
        /// 设置 RTF 正文
        /// </summary>
        /// <param name="content">RTF 字符串</param>
        /// <param name="compression">是否使用压缩</param>
        public void SetBodyRtf(string content, bool compression = true)
        {
            if (content == null)
            {
                RemoveProperty(0x10090102u);
                return;
            }

            // With compression the RTF goes through BodyRtf and is compressed. Without it, plain
            // UTF-8 bytes are stored under the same tag.
            if (compression)
            {
                // 使用压缩写入
                BodyRtf = content;
            }
            else
            {
                // 未压缩直接 UTF8 字节写入
                byte[] bytes = Encoding.UTF8.GetBytes(content);
                SetProperty(new MailApiProperty(0x10090102u, bytes));
            }
        }

        /// <summary>
        /// 设置消息状态标志
        /// </summary>
        /// <param name="flags">MAPI 消息状态标志位</param>
        public void SetMessageFlags(MailApiMessageFlags flags)
        {
            Flags = flags;
        }

        /// <summary>
        /// 通过 long tag 直接赋字符串属性
        /// </summary>
        /// <param name="tag">属性 Tag 标识</param>
        /// <param name="value">属性字符串值</param>
        public void SetStringPropertyValue(long tag, string value)
        {
            // The long tag is cast to uint, so only its low 32 bits are used.
            SetProperty(new MailApiProperty((uint)tag, value));
        }

        /// <summary>
        /// 保存到指定文件（自动推断格式：.eml 走 MIME，.txt 走纯文本，其余走 MSG OLE2）/ Save to file (auto-detect format)
        /// </summary>
        /// <param name="filePath">保存路径 / save filepath</param>
        public void Save(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException(StringTable.fdr(), nameof(filePath));

            // MSG is the default for any path whose extension is not the EML or text extension.
            MessageFormat format = MessageFormat.Msg;
            if (filePath.EndsWith(StringTable.eub(), StringComparison.OrdinalIgnoreCase))
                format = MessageFormat.Eml;
            else if (filePath.EndsWith(StringTable.fue(), StringComparison.OrdinalIgnoreCase))
                format = MessageFormat.Txt;

            Save(filePath, format);
        }

        /// <summary>
        /// 保存到指定文件（指定格式：Msg / Eml）/ Save to file (specified format: Msg / Eml)
        /// </summary>
        /// <param name="filePath">保存路径</param>
        /// <param name="format">消息格式</param>
        public void Save(string filePath, MessageFormat format)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException(StringTable.fdr(), nameof(filePath));

            // FileMode.Create truncates an existing file. The stream is disposed after saving.
            using var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
            Save(fs, format);
        }

        /// <summary>
        /// 保存到指定文件（支持保存选项）/ Save to file (with save options)
        /// </summary>
        /// <param name="filePath">保存路径 / save filepath</param>
        /// <param name="options">保存选项 / save options</param>
        public void Save(string filePath, SaveOptions options)
        {
            // Any options object other than MsgSaveOptions, including null, saves as EML.
            if (options is MsgSaveOptions)
            {
                Save(filePath, MessageFormat.Msg);
            }
            else
            {
                Save(filePath, MessageFormat.Eml);
            }
        }

        /// <summary>
        /// 保存到指定流（支持保存选项）/ Save to stream (with save options)
        /// </summary>
        /// <param name="stream">输出流 / output stream</param>
        /// <param name="options">保存选项 / save options</param>
        public void Save(Stream stream, SaveOptions options)
        {
            if (options is MsgSaveOptions)
            {
                Save(stream, MessageFormat.Msg);
            }
            else
            {
                Save(stream, MessageFormat.Eml);
            }
        }

        /// <summary>
        /// 保存到指定流（指定格式：Msg / Eml / Txt）/ Save to stream (specified format: Msg / Eml / Txt)
        /// </summary>
        /// <param name="stream">输出流</param>
        /// <param name="format">消息格式</param>
        public void Save(Stream stream, MessageFormat format = MessageFormat.Msg)
        {
            if (stream == null)
                throw new ArgumentNullException(StringTable.etq());

            switch (format)
            {
                case MessageFormat.Msg:
                    Ixsazo.Mail.Msg.MsgWriter.Save(this, stream);
                    break;

                case MessageFormat.Tnef:
                    SaveAsTnef(stream);
                    break;

                case MessageFormat.Txt:
                    // The writer leaves the caller's stream open and flushes before disposal, so
                    // the stream holds the text afterward.
                    using (var sw = new StreamWriter(stream, Encoding.UTF8, -1, true))
                    {
                        sw.WriteLine($"{StringTable.fet()}{SenderEmailAddress}");
                        sw.WriteLine($"{StringTable.feu()}{DisplayTo}");
                        if (!string.IsNullOrWhiteSpace(DisplayCc))
                            sw.WriteLine($"{StringTable.fev()}{DisplayCc}");
                        sw.WriteLine($"{StringTable.few()}{Subject}");
                        // The delivery time uses DateTime's default ToString format, unlike ToEml,
                        // which uses a fixed format string.
                        sw.WriteLine($"{StringTable.fex()}{DeliveryTime}");
                        sw.WriteLine();
                        sw.WriteLine(Body);
                        sw.Flush();
                    }
                    break;

                // Unknown format values are written as EML.
                case MessageFormat.Eml:
                default:
                    using (var sw = new StreamWriter(stream, Encoding.UTF8, -1, true))
                    {
                        sw.Write(ToEml());
                        sw.Flush();
                    }
                    break;
            }
        }

        /// <summary>
        /// 保存为 TNEF (winmail.dat) 格式 / Save as TNEF (winmail.dat) format to stream
        /// </summary>
        /// <param name="stream">输出流 / output stream</param>
        public void SaveAsTnef(Stream stream)
        {
            var tnef = Ixsazo.Mail.Tnef.TnefMessage.FromMapiMessage(this);
            // Conversion to TNEF happens on each save, so the output reflects the message's state
            // at call time.
            tnef.Save(stream);
        }

        /// <summary>
        /// 保存为 TNEF (winmail.dat) 格式 / Save as TNEF (winmail.dat) format to file
        /// </summary>
        /// <param name="filePath">文件路径 / file path</param>
        public void SaveAsTnef(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException(StringTable.fdr(), nameof(filePath));

            // FileMode.Create truncates an existing file before writing.
            using var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
            SaveAsTnef(fs);
        }

        #endregion

        #region Clone, Security & Serialization Bridges

        /// <summary>
        /// 克隆此邮件实例 / Clone this message instance
        /// </summary>
        /// <returns>克隆后的新邮件对象 / cloned copy</returns>
        public OutlookMessage Clone()
        {
            // The typed properties are set first. The loop below then writes every stored
            // property, so raw values overwrite the ones set here.
            var clone = new OutlookMessage
            {
                Subject = Subject,
                Body = Body,
                BodyHtml = BodyHtml,
                SenderName = SenderName,
                SenderEmailAddress = SenderEmailAddress,
                MessageClass = MessageClass,
                Importance = Importance,
                Flags = Flags,
                DeliveryTime = DeliveryTime,
                ClientSubmitTime = ClientSubmitTime,
                InternetMessageId = InternetMessageId,
                InReplyTo = InReplyTo,
                ConversationTopic = ConversationTopic,
                TransportMessageHeaders = TransportMessageHeaders,
                Priority = Priority,
                Sensitivity = Sensitivity,
                EntryId = EntryId
            };

            foreach (var rec in Recipients)
            {
                // Recipients are rebuilt from address, name and type only.
                clone.Recipients.Add(new MailApiRecipient(rec.EmailAddress, rec.DisplayName, rec.RecipientType));
            }

            foreach (var att in Attachments)
            {
                // Attachment bytes are cloned, so editing the clone's data does not change the
                // original.
                clone.Attachments.Add(new MailApiAttachment(att.FileName, (byte[])att.Data.Clone(), att.MimeTag) { DisplayName = att.DisplayName });
            }

            foreach (var kvp in _properties)
            {
                // The same MailApiProperty objects are placed in the clone's dictionary.
                clone.SetProperty(kvp.Value);
            }

            return clone;
        }

        /// <summary>
        /// 消息是否已签名 / Is the message signed
        /// </summary>
        public bool IsSigned => Attachments.Any(a => a.FileName.Equals(StringTable.fed(), StringComparison.OrdinalIgnoreCase) 
                                                        || a.FileName.Equals(StringTable.fel(), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// 消息是否已加密 / Is the message encrypted
        /// </summary>
        public bool IsEncrypted => Attachments.Any(a => a.FileName.Equals(StringTable.fel(), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// 使用指定证书建立 CAdES 电子签名 / Attach CAdES signature with certificate
        /// </summary>
        /// <param name="certificate">签名证书 / X509 certificate</param>
        /// <param name="detached">是否独立签名 / is detached</param>
        public OutlookMessage AttachSignature(X509Certificate2 certificate, bool detached = true)
        {
            if (certificate == null) throw new ArgumentNullException(StringTable.feb());
            return AttachSignature(new CmsSigner(certificate), detached);
        }

        /// <summary>
        /// 使用指定 CMS 签名者对象签名 / Attach CAdES signature with CmsSigner
        /// </summary>
        /// <param name="signer">CMS 签署者 / CMS signer</param>
        /// <param name="detached">是否独立签名 / is detached</param>
        public OutlookMessage AttachSignature(CmsSigner signer, bool detached = true)
        {
            if (signer == null) throw new ArgumentNullException(StringTable.fec());
            var mime = ToMailMessage();
            mime.AttachSignature(signer, detached);
            // The signed content is kept and re-applied by ToMailMessage, so later conversions
            // carry the signature.
            _signatureData = mime.GetSignedContent();
            if (!detached)
            {
                // An opaque signature carries the content, as the MIME layer's emptied bodies do.
                Body = string.Empty;
                BodyHtml = string.Empty;
            }
            // Extract any new attachments added during signing
            Attachments.Clear();
            foreach (var att in mime.Attachments)
            {
                Attachments.Add(new MailApiAttachment(att.FileName, att.Data, null) { MimeTag = att.MimeTag });
            }
            return this;
        }

        /// <summary>
        /// 验证 CAdES 电子签名 / Check CAdES signature
        /// </summary>
        /// <returns>证书列表 / certificates</returns>
        public X509Certificate2[] CheckSignature() => ToMailMessage().CheckSignature();

        /// <summary>
        /// 移除已附加的 CAdES 电子签名 / Remove attached CAdES signature
        /// </summary>
        public OutlookMessage RemoveSignature()
        {
            _signatureData = null;
            Attachments.RemoveAll(a => a.FileName.Equals(StringTable.fed(), StringComparison.OrdinalIgnoreCase) 
                                  || a.FileName.Equals(StringTable.fel(), StringComparison.OrdinalIgnoreCase));
            return this;
        }

        /// <summary>
        /// 使用指定证书建立 CAdES 电子加密 / Encrypt message with CAdES
        /// </summary>
        /// <param name="certificate">加密证书 / X509 certificate</param>
        public OutlookMessage Encrypt(X509Certificate2 certificate)
        {
            if (certificate == null) throw new ArgumentNullException(StringTable.feb());
            return Encrypt(new[] { certificate });
        }

        /// <summary>
        /// 使用指定收件人证书列表执行 CAdES 电子加密 / Encrypt message with certificates list
        /// </summary>
        /// <param name="certificates">加密证书列表 / X509 certificates</param>
        public OutlookMessage Encrypt(X509Certificate2[] certificates)
        {
            var mime = ToMailMessage();
            mime.Encrypt(certificates);
            // Both bodies are emptied, so only the encrypted attachments produced by the MIME
            // layer remain readable.
            Body = string.Empty;
            BodyHtml = string.Empty;
            Attachments.Clear();
            foreach (var att in mime.Attachments)
            {
                Attachments.Add(new MailApiAttachment(att.FileName, att.Data, null) { MimeTag = att.MimeTag });
            }
            return this;
        }

        /// <summary>
        /// 使用证书或默认凭证解密 CAdES 密文 / Decrypt CAdES message
        /// </summary>
        /// <param name="certificate">收件人密钥证书 / certificate</param>
        public OutlookMessage Decrypt(X509Certificate2 certificate = null)
        {
            // Returns a new message built from the decrypted MIME form; this instance is not
            // changed.
            return ToMailMessage().Decrypt(certificate).ToMapiMessage();
        }

        /// <summary>
        /// 使用指定 DKIM 签名机对消息进行 DKIM 头部签名 / Sign message with DKIM header signature
        /// </summary>
        /// <param name="signer">DKIM 签名实例 / DKIM signer</param>
        public OutlookMessage SignWithDkim(Ixsazo.Mail.Crypto.Dkim.DkimSigner signer)
        {
            if (signer == null) throw new ArgumentNullException(StringTable.fec());
            var mime = ToMailMessage();
            mime.SignWithDkim(signer);
            if (mime.Headers.TryGetValue(StringTable.feq(), out var dkimSig))
            {
                // The DKIM header is put in front of the existing transport headers, so
                // ToMailMessage will add it back as a header.
                TransportMessageHeaders = StringTable.fes() + dkimSig + StringTable.fhc() + TransportMessageHeaders;
            }
            return this;
        }

        /// <summary>
        /// 使用 RSA 公钥直接验证 DKIM 签名 / Verify DKIM signature with raw RSA
        /// </summary>
        /// <param name="publicKey">RSA 公钥 / RSA public key</param>
        /// <returns>验证结果 / validation result</returns>
        public Ixsazo.Mail.Crypto.Dkim.DkimValidationResult VerifyDkim(RSA publicKey)
        {
            return ToMailMessage().VerifyDkim(publicKey);
        }

        /// <summary>
        /// 使用证书公钥验证 DKIM 签名 / Verify DKIM signature with certificate
        /// </summary>
        /// <param name="certificate">证书 / certificate</param>
        /// <returns>验证结果 / validation result</returns>
        public Ixsazo.Mail.Crypto.Dkim.DkimValidationResult VerifyDkim(X509Certificate2 certificate)
        {
            return ToMailMessage().VerifyDkim(certificate);
        }

        /// <summary>
        /// 将此物理邮件映射为 MIME MailMessage / Map to MIME MailMessage
        /// </summary>
        /// <returns>映射后的 MIME 邮件 / mapped MIME message</returns>
        public Ixsazo.Mail.Mime.MailMessage ToMailMessage()
        {
            var msg = Ixsazo.Mail.Mime.MailMessage.FromMapiMessage(this);
            // Applies signed content kept by AttachSignature, so signing survives later MIME
            // conversions.
            if (_signatureData != null)
            {
                msg.SetSignedContent(_signatureData);
            }
            
            // Each "name: value" line overwrites the MIME header of the same name. Lines without a
            // colon are skipped.
            if (!string.IsNullOrEmpty(TransportMessageHeaders))
            {
                using (var reader = new StringReader(TransportMessageHeaders))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        int idx = line.IndexOf(':');
                        if (idx > 0)
                        {
                            string key = line.Substring(0, idx).Trim();
                            string val = line.Substring(idx + 1).Trim();
                            msg.Headers[key] = val;
                        }
                    }
                }
            }
            
            return msg;
        }

        /// <summary>
        /// 从 MIME MailMessage 转换而来 / Convert from MIME MailMessage
        /// </summary>
        /// <param name="message">MIME 邮件 / MIME message</param>
        /// <returns>OutlookMessage 实例 / OutlookMessage instance</returns>
        public static OutlookMessage FromMailMessage(Ixsazo.Mail.Mime.MailMessage message)
        {
            if (message == null) throw new ArgumentNullException(StringTable.eut());
            // Conversion is delegated to the MIME message; null throws first.
            return message.ToMapiMessage();
        }

        /// <summary>
        /// 解析并提取 NDR 退信状态 / Check if message is a Non-Delivery Report / bounce report
        /// </summary>
        /// <returns>退信解析结果 / bounce result</returns>
        public Ixsazo.Mail.Bounce.BounceResult CheckBounced()
        {
            // The whole message is passed to the parser; this call does not change it.
            return Ixsazo.Mail.Bounce.BounceParser.Parse(this);
        }

        #endregion

        /// <summary>
        /// 转换为可读的摘要字符串 / Convert to readable summary string
        /// </summary>
        /// <returns>摘要 / summary</returns>
        public override string ToString()
        {
            // The To list is the joined display names from DisplayTo, not addresses.
            return $"{StringTable.fuf()}{Subject}{StringTable.fug()}{SenderEmailAddress}{StringTable.fuh()}{DisplayTo}{StringTable.fui()}{Attachments.Count}";
        }
    }
}
