/*
 * Builds a tell-a-friend feature. Share composes the suggested message text and the address each
 * service opens. ShareDialog is the window where the names, address, subject and message are
 * edited before a service is chosen. The dialog keeps rebuilding the message from the name boxes
 * until the user edits it, and it remembers the sender name in Prefs. On a service click it copies
 * the message to the clipboard for services that need pasting, then hands a URL or an app launch
 * to the shell, and a status label reports the outcome in a success or danger color.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DeskGrid.UI {
    /// <summary>
    /// Name and Url switch on these values, and Url has no case for TextMessage.
    /// </summary>
    public enum ShareMethod { EmailApp, Gmail, Outlook, Messenger, WhatsApp, TextMessage, Teams, Facebook, LinkedIn }

    // Tell-a-friend feature. Builds a message with the DeskGrid download link and sends it with the
    // most popular services. Nothing is sent until the person who opens it presses Send in their own
    // mail or chat program (or pastes the clipboard into one).
    public static class Share {
        /// <summary>
        /// Also used as the subject box's initial text and as the value Url substitutes when the
        /// subject is blank.
        /// </summary>
        public const string DefaultSubject = "Check out DeskGrid";

        /// <summary>
        /// Used in the message body, the short message, the Teams, Facebook and LinkedIn addresses,
        /// and the copy-link button.
        /// </summary>
        public static string Link { get { return "https://belvelor.com/deskgrid/"; } }

        /// <summary>
        /// Null names count as empty: an empty recipient gives a plain "Hi," and an empty sender
        /// leaves the closing name off. Lines are joined with CRLF.
        /// </summary>
        public static string Message(string toName, string fromName) {
            toName = (toName ?? "").Trim();
            fromName = (fromName ?? "").Trim();
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            b.Append(toName.Length > 0 ? "Hi " + toName + "," : "Hi,").Append("\r\n\r\n");
            b.Append("I've been using DeskGrid, a free Windows tool that tidies the desktop into neat shaded boxes (\"grids\") you can label, color, roll up and hide with a double-click. It can sort new files into the right grid by itself and show any folder right on the desktop.\r\n\r\n");
            b.Append("You can download it here:\r\n").Append(Link).Append("\r\n\r\n");
            b.Append("It's a single program with nothing to install.");
            if (fromName.Length > 0) b.Append("\r\n\r\n").Append(fromName);
            return b.ToString();
        }

        public static string ShortMessage { get { return "Check out DeskGrid - it organizes your Windows desktop into tidy, labeled grids: " + Link; } }

        // Services that can't take a prefilled message from a link, so it has to be pasted (copied to
        // the clipboard too when pressed).
        public static bool NeedsPaste(ShareMethod m) { return m == ShareMethod.Messenger || m == ShareMethod.TextMessage || m == ShareMethod.Facebook || m == ShareMethod.LinkedIn; }

        public static string Enc(string s) {
            // Normalize newlines to CRLF so mail clients break lines properly.
            s = (s ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
            // Percent-encodes everything outside the unreserved set, so a space becomes %20 and
            // each CRLF becomes %0D%0A.
            return Uri.EscapeDataString(s);
        }

        // The web address behind a service (null for the text message, which doesn't open a web page).
        public static string Url(ShareMethod m, string to, string subject, string body) {
            // Null or padded addresses are reduced to trimmed text, and a blank or whitespace-only
            // subject becomes DefaultSubject.
            to = (to ?? "").Trim();
            subject = string.IsNullOrWhiteSpace(subject) ? DefaultSubject : subject.Trim();
            switch (m) {
                case ShareMethod.EmailApp:
                    // mailto: programs accept commas between addresses unescaped; keep them readable.
                    return "mailto:" + Uri.EscapeDataString(to).Replace("%40", "@").Replace("%2C", ",")
                         + "?subject=" + Enc(subject) + "&body=" + Enc(body);
                case ShareMethod.Gmail:
                    // Gmail and Outlook get the address through Enc like the other fields, so @
                    // and commas stay percent-encoded there.
                    return "https://mail.google.com/mail/?view=cm&fs=1&to=" + Enc(to)
                         + "&su=" + Enc(subject) + "&body=" + Enc(body);
                case ShareMethod.Outlook:
                    return "https://outlook.office.com/mail/deeplink/compose?to=" + Enc(to)
                         + "&subject=" + Enc(subject) + "&body=" + Enc(body);
                case ShareMethod.WhatsApp:
                    // WhatsApp and Teams use only the body (Teams also gets the link); the To and
                    // subject values are ignored for them.
                    return "https://api.whatsapp.com/send?text=" + Enc(body);
                case ShareMethod.Teams:
                    return "https://teams.microsoft.com/share?href=" + Enc(Link) + "&msgText=" + Enc(body);
                // Messenger is only given a page to open; the message reaches it through the
                // clipboard copy that Send makes beforehand.
                case ShareMethod.Messenger: return "https://www.messenger.com/new";
                case ShareMethod.Facebook: return "https://www.facebook.com/sharer/sharer.php?u=" + Enc(Link);
                case ShareMethod.LinkedIn: return "https://www.linkedin.com/sharing/share-offsite/?url=" + Enc(Link);
            }
            // Reached for TextMessage, which Send launches separately before it would call Url.
            return null;
        }

        public static string Name(ShareMethod m) {
            switch (m) {
                case ShareMethod.EmailApp: return "E-mail";
                case ShareMethod.Gmail: return "Gmail";
                case ShareMethod.Outlook: return "Outlook (web)";
                case ShareMethod.Messenger: return "Messenger";
                case ShareMethod.WhatsApp: return "WhatsApp";
                case ShareMethod.TextMessage: return "Text message";
                case ShareMethod.Teams: return "Teams";
                case ShareMethod.Facebook: return "Facebook post";
                case ShareMethod.LinkedIn: return "LinkedIn";
            }
            // Any value outside the named cases is shown by its enum name.
            return m.ToString();
        }
    }

    public class ShareDialog : DialogBase {
        readonly TextBox tToName, tToMail, tFromName, tSubject, tMessage;
        readonly Label lStatus;
        /// <summary>
        /// True once the user has typed in the message box, which stops changes to the name boxes
        /// from rewriting the message.
        /// </summary>
        bool mEdited;
        /// <summary>
        /// True only while FillMessage is setting the text, so that programmatic change is not
        /// counted as a user edit.
        /// </summary>
        bool mFilling;
        readonly Button copyMsg, copyLink;
        /// <summary>
        /// One ToolTip serves every control, and its 30-second display time leaves room to read the
        /// long service tips.
        /// </summary>
        readonly ToolTip mTips = new ToolTip { AutoPopDelay = 30000, InitialDelay = 400, ReshowDelay = 150 };

        public ShareDialog() : base("Share DeskGrid", 560, 612, false, "Close") {
            PictureBox logo = new PictureBox();
            logo.Image = FluentIcons.Get("share", 32);
            logo.Location = new Point(14, 14);
            logo.Size = new Size(32, 32);
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            Controls.Add(logo);
            Label hd = new Label();
            hd.Text = "Share DeskGrid";
            hd.Font = new Font("Segoe UI Semibold", 13F);
            hd.Location = new Point(56, 10);
            hd.AutoSize = true;
            Controls.Add(hd);
            Label lead = AddLabel("Send someone a link to download DeskGrid. Nothing is sent until you press Send in the app that opens.", 56, 36, 490);
            lead.Height = 36;
            lead.ForeColor = SystemColors.GrayText;

            // Recipient / sender.
            AddLabel("Their name (optional)", 14, 88);
            tToName = Box(14, 110, 260, "", "Used in the greeting, for example \"Hi Dave,\". Leave it empty for a plain \"Hi,\".");
            AddLabel("Their e-mail address (optional)", 286, 88);
            tToMail = Box(286, 110, 260, "", "Fills in the To line for E-mail, Gmail and Outlook. Leave it empty to choose the person in your mail program instead. Separate several addresses with commas.");
            AddLabel("Your name", 14, 142);
            // The remembered sender name fills the box before its TextChanged handler is attached,
            // so loading it does not write it back.
            tFromName = Box(14, 164, 260, Prefs.Get("ShareName", ""), "Signs the message so they know who it's from. DeskGrid remembers it for next time.");
            AddLabel("Subject (e-mail only)", 286, 142);
            tSubject = Box(286, 164, 260, Share.DefaultSubject, "The subject line used for E-mail, Gmail and Outlook. The other services don't have a subject.");

            // Message (editable).
            AddLabel("Message", 14, 198);
            LinkLabel reset = new LinkLabel();
            reset.Text = "Reset message";
            reset.AutoSize = true;
            reset.Location = new Point(460, 201);
            reset.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            reset.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
            // Clearing mEdited first is what lets FillMessage overwrite the user's text.
            reset.LinkClicked += delegate { mEdited = false; FillMessage(); };
            mTips.SetToolTip(reset, "Throws away your changes to the message and puts back the suggested text, with the names filled in.");
            Controls.Add(reset);
            tMessage = new TextBox();
            tMessage.Location = new Point(14, 220);
            tMessage.Size = new Size(532, 150);
            tMessage.Multiline = true;
            tMessage.ScrollBars = ScrollBars.Vertical;
            tMessage.AcceptsReturn = true;
            mTips.SetToolTip(tMessage, "The message that will be sent. Change it however you like - the download link is the important part. Once you edit it, typing in the name boxes no longer rewrites it (use Reset message to start over).");
            tMessage.TextChanged += delegate { if (!mFilling) mEdited = true; };
            Controls.Add(tMessage);

            // Attached only after tMessage exists; each change in a name box rebuilds the whole
            // message unless the user has edited it.
            tToName.TextChanged += delegate { FillMessage(); };
            // The trimmed sender name is saved on every change, including when the box is emptied.
            tFromName.TextChanged += delegate { FillMessage(); Prefs.Set("ShareName", tFromName.Text.Trim()); };
            // Initial fill, so the message starts with the suggested text and any remembered
            // sender name.
            FillMessage();

            // Services.
            AddLabel("Send with", 14, 380);
            // The order of this table sets the button order. The icon names are keys for
            // FluentIcons, which falls back to its unknown icon when a key is missing.
            var services = new (ShareMethod m, string icon, string tip)[] {
                (ShareMethod.EmailApp, "mail", "Opens a new e-mail in this computer's mail program (usually Outlook) with the subject and message filled in. Check it and press Send."),
                (ShareMethod.Gmail, "gmail", "Opens a new Gmail message in your browser with everything filled in. You need to be signed in to Gmail in that browser."),
                (ShareMethod.Outlook, "outlook", "Opens a new message in Outlook on the web (Microsoft 365 work or school accounts) with everything filled in. Handy if your mail program isn't set up on this PC."),
                (ShareMethod.Messenger, "messenger", "Copies the message and opens Facebook Messenger in your browser. Pick the person, click in the message box, press Ctrl+V to paste, then Send. (Messenger doesn't let other programs fill in a message for you, so it has to be pasted.)"),
                (ShareMethod.WhatsApp, "whatsapp", "Opens WhatsApp (the app if it's installed, otherwise WhatsApp Web) with the message ready. Choose who to send it to and press Send."),
                (ShareMethod.TextMessage, "sms", "Copies the message and opens Phone Link, the Windows app that texts through your phone. Start a new message, paste with Ctrl+V and send. If Phone Link isn't set up, the message is still copied: paste it into a text on your phone or any other app."),
                (ShareMethod.Teams, "teams", "Opens Microsoft's Share to Teams page with the message and link ready. Pick a person, group chat or channel and press Share."),
                (ShareMethod.Facebook, "facebook", "Opens Facebook's share box with a preview of the DeskGrid page, to post on your timeline or in a group. The message is copied too, so you can paste it above the preview with Ctrl+V."),
                (ShareMethod.LinkedIn, "linkedin", "Opens LinkedIn's share box with the DeskGrid page, to post to your network. The message is copied so you can paste it in with Ctrl+V."),
            };
            for (int i = 0; i < services.Length; i++) {
                var s = services[i];
                Button b = new Button();
                b.Text = "  " + Share.Name(s.m);
                b.Image = FluentIcons.Get(s.icon, 20);
                b.ImageAlign = ContentAlignment.MiddleLeft;
                b.TextAlign = ContentAlignment.MiddleLeft;
                b.TextImageRelation = TextImageRelation.ImageBeforeText;
                b.Size = new Size(172, 34);
                // Three buttons per row, 180 px apart, with 42 px between rows; for example, the
                // fifth button (i = 4) lands in column 1, row 1, at (194, 444).
                b.Location = new Point(14 + (i % 3) * 180, 402 + (i / 3) * 42);
                b.Padding = new Padding(6, 0, 0, 0);
                // s is declared inside the loop body, so each handler captures its own entry
                // instead of the last one.
                b.Click += delegate { Send(s.m); };
                mTips.SetToolTip(b, s.tip);
                b.Tag = s.m;
                Controls.Add(b);
            }

            // Status + copy buttons.
            lStatus = new Label();
            lStatus.Location = new Point(14, 530);
            lStatus.Size = new Size(532, 36);
            // Starts in the success color; Send resets it on each click and may switch it to
            // Danger.
            lStatus.ForeColor = Theme.Success;
            Controls.Add(lStatus);

            copyMsg = new Button();
            copyMsg.Text = "Copy message";
            copyMsg.Image = FluentIcons.Get("copy", 16);
            copyMsg.TextImageRelation = TextImageRelation.ImageBeforeText;
            copyMsg.Size = new Size(124, 26);
            copyMsg.Location = new Point(14, 576);               // aligned with Close in OnLoad
            copyMsg.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            copyMsg.Click += delegate { if (Copy(tMessage.Text)) Status("Message copied. Paste it anywhere with Ctrl+V."); };
            mTips.SetToolTip(copyMsg, "Copies the whole message, so you can paste it into any other app, chat or social network not listed above.");
            Controls.Add(copyMsg);
            copyLink = new Button();
            copyLink.Text = "Copy link";
            copyLink.Image = FluentIcons.Get("link", 16);
            copyLink.TextImageRelation = TextImageRelation.ImageBeforeText;
            copyLink.Size = new Size(100, 26);
            copyLink.Location = new Point(146, 576);             // aligned with Close in OnLoad
            copyLink.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            copyLink.Click += delegate { if (Copy(Share.Link)) Status("Download link copied: " + Share.Link); };
            mTips.SetToolTip(copyLink, "Copies just the download address (" + Share.Link + "). The page has a Download button and always offers the newest version.");
            Controls.Add(copyLink);
        }

        /// <summary>
        /// By the time OnLoad runs after the base class, BtnOk has its position, so the copy
        /// buttons are moved onto its row and given its height.
        /// </summary>
        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            // Bottom buttons on one row with Close.
            foreach (Button b in new[] { copyMsg, copyLink }) {
                // The anchor is Top|Left while Height and Top change, then goes back to
                // Bottom|Left so the buttons follow the bottom edge when the dialog resizes.
                b.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                b.Height = BtnOk.Height;
                b.Top = BtnOk.Top;
                b.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            }
            // Keeps an 8 px gap after copyMsg.
            copyLink.Left = copyMsg.Right + 8;
        }

        TextBox Box(int x, int y, int w, string text, string tip) {
            TextBox t = new TextBox();
            t.Location = new Point(x, y);
            t.Width = w;
            t.Text = text;
            mTips.SetToolTip(t, tip);
            Controls.Add(t);
            return t;
        }

        void FillMessage() {
            // Does nothing once the user has edited the message, or when it is called before
            // tMessage has been created.
            if (mEdited || tMessage == null) return;
            mFilling = true;
            tMessage.Text = Share.Message(tToName.Text, tFromName.Text);
            mFilling = false;
        }

        void Status(string text) { lStatus.Text = text; }

        bool Copy(string text) {
            // Clipboard.SetText throws on an empty string, so an emptied message also ends up in
            // the failure status.
            try { Clipboard.SetText(text); return true; }
            catch { Status("Couldn't copy to the clipboard (another program may be using it). Try again."); return false; }
        }

        void Send(ShareMethod m) {
            string body = tMessage.Text;
            lStatus.ForeColor = Theme.Success;
            // The && short-circuits: only services in NeedsPaste copy, and for the rest copied
            // stays false and the clipboard is left untouched.
            bool copied = Share.NeedsPaste(m) && Copy(body);
            try {
                if (m == ShareMethod.TextMessage) {
                    // Text messages go through explorer with a shell app path instead of a URL;
                    // success here only means explorer started.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo {
                        FileName = "explorer.exe",
                        Arguments = "shell:AppsFolder\\Microsoft.YourPhone_8wekyb3d8bbwe!App",
                        UseShellExecute = true
                    });
                    Status(copied ? "Message copied. In Phone Link, open Messages > New message, paste with Ctrl+V and send. (No Phone Link? Paste it into a text on your phone.)" : "Opening Phone Link...");
                    return;
                }
                string url = Share.Url(m, tToMail.Text, tSubject.Text, body);
                // UseShellExecute lets the default handler for the scheme open the address, such
                // as the browser for https or the mail program for mailto.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
                Status(m == ShareMethod.Messenger
                       ? "Message copied. In Messenger, choose the person, click the message box, press Ctrl+V and Send."
                       : m == ShareMethod.Facebook || m == ShareMethod.LinkedIn
                       ? "Opening " + Share.Name(m) + ". The message is copied - paste it with Ctrl+V."
                       : "Opening " + Share.Name(m) + "... check the message and press Send.");
            } catch (Exception ex) {
                // For E-mail, any failure is reported as a missing mail program. For other
                // services the status says whether the message is already on the clipboard and
                // adds the exception text.
                Status(m == ShareMethod.EmailApp
                       ? "No e-mail program is set up on this PC. Try Gmail or Outlook (web), or Copy message."
                       : (copied ? "Couldn't open it, but the message is copied - paste it with Ctrl+V. (" + ex.Message + ")"
                                 : "Couldn't open it: " + ex.Message));
                lStatus.ForeColor = Theme.Danger;
            }
        }
    }
}
