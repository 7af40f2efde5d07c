/*
 * Implements three menu areas drawn with immediate-mode GUI: guild form text entry driven by the
 * physical keyboard, an authority shop that spends loyalty points, and a support ticket center
 * with an on-screen keyboard. Guild and support entry each keep static draft strings plus an
 * active-field index. The append and remove helpers edit whichever draft that index selects, and
 * the draw methods read the same drafts back every frame. Guild input comes from
 * UpdateGuildKeyboard polling key presses, while support input comes from button clicks. The
 * actual purchases, tickets and guild actions are handed to OnlineManager or
 * GuildCommunityManager.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using JalsaVel.Core;

namespace JalsaVel.UI
{
    internal static partial class FairgroundManagerMenu
    {
      /// <summary>
      /// Shows the draft, or the placeholder when the draft is empty, and marks an active field
      /// with a near-opaque tint and a trailing " |" caret. GUI.color is restored right after the
      /// box so the tint does not carry over to later controls.
      /// </summary>
      private static void DrawGuildInput(Rect rect, string value, bool active, string placeholder)
        {
            var oldColor=GUI.color;
            if(active)GUI.color=new Color(1f,1f,1f,.95f);
            GUI.Box(rect,GUIContent.none,GUI.skin.box);
            GUI.color=oldColor;
            var text=string.IsNullOrEmpty(value)?placeholder:value;
            GUI.Label(new Rect(rect.x+12f,rect.y+9f,rect.width-24f,rect.height-14f),text+(active?" |":string.Empty),GUI.skin.label);
        }

        private static void UpdateGuildKeyboard(Keyboard keyboard)
        {
            // Field 0 means nothing has focus, so key presses are ignored until a field is
            // focused.
            if(keyboard==null||guildActiveField<=0)return;
            // Escape drops focus but keeps the draft text.
            if(keyboard.escapeKey.wasPressedThisFrame){guildActiveField=0;return;}
            if(keyboard.tabKey.wasPressedThisFrame)
            {
                // Tab toggles only between name (1) and tag (2), and only on the create page when
                // the player has no guild. Everywhere else it is swallowed without effect.
                if(!GuildCommunityManager.HasGuild&&guildSetupPage==1)guildActiveField=guildActiveField==1?2:1;
                return;
            }
            // Shift toggles a sticky uppercase mode instead of acting while held. Because this
            // branch does not return, a letter pressed in the same frame already uses the new
            // case.
            if(keyboard.leftShiftKey.wasPressedThisFrame||keyboard.rightShiftKey.wasPressedThisFrame)
            {
                guildUppercase=!guildUppercase;
            }
            if(keyboard.backspaceKey.wasPressedThisFrame)RemoveGuildCharacter();
            if(keyboard.spaceKey.wasPressedThisFrame)
            {
                // Space is forwarded only for name and chat. The tag, invite and money drafts
                // would reject it in AppendGuildCharacter anyway.
                if(guildActiveField==1||guildActiveField==5)AppendGuildCharacter(" ");
            }
            if(keyboard.enterKey.wasPressedThisFrame||keyboard.numpadEnterKey.wasPressedThisFrame)
            {
                // The action Enter submits depends on state. Creating a guild needs a trimmed name
                // of at least 3 and a tag of at least 2 characters, so "Abc"/"AB" passes. Joining
                // needs an invite of at least 4. Chat needs any non-blank text, after which the
                // draft and focus are cleared. The return keeps Enter from falling through to the
                // typing table.
                if(!GuildCommunityManager.HasGuild&&guildSetupPage==1&&guildNameDraft.Trim().Length>=3&&guildTagDraft.Trim().Length>=2)GuildCommunityManager.CreateGuild(guildNameDraft.Trim(),guildTagDraft.Trim().ToUpperInvariant());
                else if(!GuildCommunityManager.HasGuild&&guildSetupPage==2&&guildInviteDraft.Trim().Length>=4)GuildCommunityManager.JoinGuild(guildInviteDraft.Trim());
                else if(GuildCommunityManager.HasGuild&&guildActiveField==5&&guildChatDraft.Trim().Length>0){GuildCommunityManager.SendGuildMessage(guildChatDraft);guildChatDraft=string.Empty;guildActiveField=0;}
                return;
            }
            // Each key is paired with its lowercase base character, and both the digit row and the
            // numpad map to the same digits.
            var letterKeys=new[]
            {
                (keyboard.aKey,"a"),(keyboard.bKey,"b"),(keyboard.cKey,"c"),(keyboard.dKey,"d"),(keyboard.eKey,"e"),
                (keyboard.fKey,"f"),(keyboard.gKey,"g"),(keyboard.hKey,"h"),(keyboard.iKey,"i"),(keyboard.jKey,"j"),
                (keyboard.kKey,"k"),(keyboard.lKey,"l"),(keyboard.mKey,"m"),(keyboard.nKey,"n"),(keyboard.oKey,"o"),
                (keyboard.pKey,"p"),(keyboard.qKey,"q"),(keyboard.rKey,"r"),(keyboard.sKey,"s"),(keyboard.tKey,"t"),
                (keyboard.uKey,"u"),(keyboard.vKey,"v"),(keyboard.wKey,"w"),(keyboard.xKey,"x"),(keyboard.yKey,"y"),
                (keyboard.zKey,"z"),
                (keyboard.digit0Key,"0"),(keyboard.digit1Key,"1"),(keyboard.digit2Key,"2"),(keyboard.digit3Key,"3"),(keyboard.digit4Key,"4"),
                (keyboard.digit5Key,"5"),(keyboard.digit6Key,"6"),(keyboard.digit7Key,"7"),(keyboard.digit8Key,"8"),(keyboard.digit9Key,"9"),
                (keyboard.numpad0Key,"0"),(keyboard.numpad1Key,"1"),(keyboard.numpad2Key,"2"),(keyboard.numpad3Key,"3"),(keyboard.numpad4Key,"4"),
                (keyboard.numpad5Key,"5"),(keyboard.numpad6Key,"6"),(keyboard.numpad7Key,"7"),(keyboard.numpad8Key,"8"),(keyboard.numpad9Key,"9")
            };
            // Keys are checked in table order and the first pressed one wins. Any other keys
            // pressed in the same frame are dropped.
            foreach(var key in letterKeys)
            {
                if(key.Item1.wasPressedThisFrame)
                {
                    string typed=LayoutCharacter(key.Item1,key.Item2);
                    // Uppercase is applied after LayoutCharacter maps the key, so it also affects
                    // whatever that call returns.
                    AppendGuildCharacter(guildUppercase?typed.ToUpperInvariant():typed);
                    return;
                }
            }
        }

        /// <summary>
        /// Each field has its own cap: name 40, tag 5, invite 24, money 14, chat
        /// OnlineChatMaxLength. Characters past a cap are silently dropped. Tag and invite refuse
        /// spaces and are forced to uppercase. Money accepts only single digit characters, so "a"
        /// or " " is ignored. With field 0 nothing is appended.
        /// </summary>
        private static void AppendGuildCharacter(string character)
        {
            if(guildActiveField==1&&guildNameDraft.Length<40)guildNameDraft+=character;
            else if(guildActiveField==2&&guildTagDraft.Length<5&&character!=" ")guildTagDraft+=character.ToUpperInvariant();
            else if(guildActiveField==3&&guildInviteDraft.Length<24&&character!=" ")guildInviteDraft+=character.ToUpperInvariant();
            else if(guildActiveField==4&&guildMoneyDraft.Length<14&&character.Length==1&&char.IsDigit(character[0]))guildMoneyDraft+=character;
            else if(guildActiveField==5&&guildChatDraft.Length<OnlineChatMaxLength)guildChatDraft+=character;
        }

        private static void RemoveGuildCharacter()
        {
            // Trims the last character of the focused draft using a range, and leaves empty drafts
            // untouched.
            if(guildActiveField==1&&guildNameDraft.Length>0)guildNameDraft=guildNameDraft[..^1];
            else if(guildActiveField==2&&guildTagDraft.Length>0)guildTagDraft=guildTagDraft[..^1];
            else if(guildActiveField==3&&guildInviteDraft.Length>0)guildInviteDraft=guildInviteDraft[..^1];
            else if(guildActiveField==4&&guildMoneyDraft.Length>0)guildMoneyDraft=guildMoneyDraft[..^1];
            else if(guildActiveField==5&&guildChatDraft.Length>0)guildChatDraft=guildChatDraft[..^1];
        }

        private static bool TryParseGuildMoney(string text,out decimal amount)
        {
            // Spaces and the euro sign are removed before parsing, so "1 250 €" becomes "1250".
            text=(text??string.Empty).Trim().Replace(" ",string.Empty).Replace("€",string.Empty);
            // The current culture is tried first. If that parse succeeds, the result is final:
            // zero or a negative value returns false without trying the fallback, and the parsed
            // value is left in amount.
            if(decimal.TryParse(text,System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.CurrentCulture,out amount))return amount>decimal.Zero;
            // The fallback turns commas into dots and parses with the invariant culture.
            if(decimal.TryParse(text.Replace(',','.'),System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.InvariantCulture,out amount))return amount>decimal.Zero;
            // On total failure, amount is reset so callers never see a partial value.
            amount=default;return false;
        }

        /// <summary>
        /// Maps role keys to German display titles. Any unknown role, including null, is shown as
        /// an ordinary member.
        /// </summary>
        private static string GuildRoleText(string role)=>role switch{"chairman"=>"Vorsitzender","treasurer"=>"Schatzmeister","personnel"=>"Personalchef","warehouse"=>"Lagermeister",_=>"Mitglied"};

        /// <summary>
        /// Draws a header with points and limits, then five purchase cards stacked in 88-pixel
        /// steps (a 76-pixel card plus a 12-pixel gap). Each card gets its own cost, item key and
        /// availability flag.
        /// </summary>
        private static void DrawAuthority(Rect area)
        {
            float x=area.x+24f;float y=area.y+26f;float w=area.width-48f;
            GUI.Box(new Rect(x,y,w,72f),GUIContent.none,GUI.skin.box);
            GUI.Label(new Rect(x+18f,y+12f,w-36f,24f),$"Behördenpunkte: {OnlineManager.LoyaltyPoints:N0} DP",GUI.skin.label);
            GUI.Label(new Rect(x+18f,y+39f,w-36f,22f),$"Fahrgeschäftslimit: {OnlineManager.RideOwnershipLimit} · Budenlimit: {OnlineManager.StandOwnershipLimit} · Verifiziert: {(OnlineManager.VerifiedCompany?"Ja":"Nein")}",GUI.skin.label);
            y+=88f;
            // The featured offer is available only while no featured company is active. A null
            // FeaturedCompany counts as inactive.
            DrawAuthorityCard(new Rect(x,y,w,76f),"⭐ Unternehmen des Tages","24 Stunden exklusiv im Browser hervorgehoben",500,"featured_day",!(OnlineManager.FeaturedCompany?.IsActive??false));y+=88f;
            // Permit cost rises with level: 0→100, 1→250, 2→500. Level 3 or higher yields 0, which
            // disables the card and switches its text to the maximum-level message. The text shows
            // the current limit plus one.
            int rideCost=OnlineManager.RidePermitLevel switch{0=>100,1=>250,2=>500,_=>0};
            DrawAuthorityCard(new Rect(x,y,w,76f),"🎡 Erweiterungsgenehmigung",rideCost!=0?$"Erhöht das Fahrgeschäftslimit auf {OnlineManager.RideOwnershipLimit+1}":"Maximale Stufe erreicht",rideCost,"ride_permit",rideCost>0);
            y+=88f;
            int standCost=OnlineManager.StandPermitLevel switch{0=>100,1=>250,2=>500,_=>0};
            DrawAuthorityCard(new Rect(x,y,w,76f),"🍟 Gewerbeerweiterung",standCost!=0?$"Erhöht das Budenlimit auf {OnlineManager.StandOwnershipLimit+1}":"Maximale Stufe erreicht",standCost,"stand_permit",standCost>0);
            y+=88f;
            DrawAuthorityCard(new Rect(x,y,w,76f),"✔ Verifiziertes Unternehmen",OnlineManager.VerifiedCompany?"Bereits dauerhaft verifiziert":"Kennzeichnung im Firmenprofil und Browser",500,"verify",!OnlineManager.VerifiedCompany);y+=88f;
            // Only the first running event can be sponsored, and its Id is passed along as
            // eventId. With no event, the card is disabled and the id is null.
            var targetableEvent=OnlineManager.GetRunningEvents().FirstOrDefault();
            DrawAuthorityCard(new Rect(x,y,w,76f),"🎪 Event-Sponsor",targetableEvent==null?"Derzeit läuft kein Event":"Sponsor von: "+targetableEvent.Title,300,"event_sponsor",targetableEvent!=null,targetableEvent?.Id);
        }

        private static void DrawAuthorityCard(Rect r,string title,string text,int cost,string item,bool enabled,long? eventId=null)
        {
            GUI.Box(r,GUIContent.none,GUI.skin.box);
            GUI.Label(new Rect(r.x+16f,r.y+10f,r.width-246f,24f),title,GUI.skin.label);
            GUI.Label(new Rect(r.x+16f,r.y+38f,r.width-246f,22f),text,GUI.skin.label);
            // enabled only picks the label. affordable, which ManualButton receives as its third
            // argument, also needs a positive cost, enough points and no pending request. For
            // example, 240 points against a 250 cost still shows "Antrag · 250 DP". The click
            // passes the item key and optional event id to BuyAuthorityItem.
            bool affordable=enabled&&cost>0&&OnlineManager.LoyaltyPoints>=cost&&!OnlineManager.IsBusy;
            if(ManualButton(new Rect(r.x+r.width-218f,r.y+18f,198f,40f),enabled?$"Antrag · {cost} DP":"Nicht verfügbar",affordable))OnlineManager.BuyAuthorityItem(item,eventId);
        }

        private static void DrawSupport(Rect area)
        {
            SectionTitle(area,OnlineManager.UnreadSupportReplies>0?$"Support Center · {OnlineManager.UnreadSupportReplies} neue Antwort(en)":"Support Center");
            float x=area.x+24f;float w=area.width-48f;
            // Without a locked profile only a hint is shown and the rest of the center is skipped.
            if(!OnlineManager.HasLockedProfile){GUI.Label(new Rect(x,area.y+60f,w,60f),"Bitte zuerst dein Online-Profil im Reiter Online einrichten.");return;}
            var tickets=OnlineManager.GetSupportTickets();
            float listW=System.Math.Min(330f,w*.38f);
            var left=new Rect(x,area.y+56f,listW,area.height-76f);
            var right=new Rect(x+listW+16f,area.y+56f,w-listW-16f,area.height-76f);
            GUI.Box(left,GUIContent.none);GUI.Box(right,GUIContent.none);
            GUI.Label(new Rect(left.x+12f,left.y+10f,left.width-24f,24f),"MEINE TICKETS");
            // selectedSupportTicketId -1 selects the new-ticket form, and 0 means nothing has been
            // chosen yet.
            if(ManualButton(new Rect(left.x+12f,left.y+40f,left.width-24f,34f),"+ Neues Ticket",true))selectedSupportTicketId=-1;

            // Ceiling division: 15 tickets give (15+6)/7 = 3 pages. An empty list still counts as
            // one page.
            const int perPage=7;int totalPages=System.Math.Max(1,(tickets.Count+perPage-1)/perPage);
            // The page is clamped every frame so a shrinking ticket list cannot leave it past the
            // last page.
            supportTicketPage=System.Math.Max(0,System.Math.Min(supportTicketPage,totalPages-1));
            for(int i=0;i<perPage;i++)
            {int ticketIndex=supportTicketPage*perPage+i;if(ticketIndex>=tickets.Count)break;var ticket=tickets[ticketIndex];
                string text=$"{ticket.TicketNumber} · {ticket.StatusText}\n{ticket.Subject}";
                if(ManualButton(new Rect(left.x+12f,left.y+84f+i*54f,left.width-24f,48f),text,true))selectedSupportTicketId=ticket.Id;
            }
            if(totalPages>1)
            {
                if(ManualButton(new Rect(left.x+12f,left.yMax-42f,60f,30f),"<",true))supportTicketPage=System.Math.Max(0,supportTicketPage-1);
                GUI.Label(new Rect(left.x+80f,left.yMax-38f,100f,24f),$"{supportTicketPage+1}/{totalPages}");
                if(ManualButton(new Rect(left.xMax-72f,left.yMax-42f,60f,30f),">",true))supportTicketPage=System.Math.Min(totalPages-1,supportTicketPage+1);
            }

            // The form is shown when explicitly requested, or when nothing is selected and there
            // are no tickets to show.
            if(selectedSupportTicketId==-1||(selectedSupportTicketId==0&&tickets.Count==0)){DrawNewSupportTicket(right);return;}
            // With no choice yet, the first listed ticket becomes selected.
            if(selectedSupportTicketId==0&&tickets.Count>0)selectedSupportTicketId=tickets[0].Id;
            // If the selected id is no longer in the list, FirstOrDefault passes null to the
            // detail view.
            DrawSupportTicketDetail(right,tickets.FirstOrDefault(ticket=>ticket.Id==selectedSupportTicketId));
        }

        private static void DrawNewSupportTicket(Rect r)
        {
            GUI.Label(new Rect(r.x+16f,r.y+10f,r.width-32f,26f),"NEUES SUPPORT-TICKET");
            // Each click advances the category, and the modulo wraps the last one back to the
            // first.
            if(ManualButton(new Rect(r.x+16f,r.y+42f,220f,38f),"Kategorie: "+supportCategories[supportCategoryIndex],true))supportCategoryIndex=(supportCategoryIndex+1)%supportCategories.Length;
            GUI.Label(new Rect(r.x+16f,r.y+88f,100f,22f),"Betreff:");
            var subjectRect=new Rect(r.x+16f,r.y+110f,r.width-32f,38f);
            DrawSupportInputBox(subjectRect,supportSubject,supportActiveField==1,"Zum Schreiben anklicken");
            // Clearing mouseClickPending consumes the click so no later control in this frame
            // reacts to it too.
            if(mouseClickPending&&subjectRect.Contains(mouseGuiPosition)){mouseClickPending=false;supportActiveField=1;}
            GUI.Label(new Rect(r.x+16f,r.y+154f,180f,22f),"Beschreibung:");
            var descRect=new Rect(r.x+16f,r.y+176f,r.width-32f,92f);
            DrawSupportInputBox(descRect,supportDescription,supportActiveField==2,"Beschreibung eingeben");
            if(mouseClickPending&&descRect.Contains(mouseGuiPosition)){mouseClickPending=false;supportActiveField=2;}
            DrawSupportKeyboard(new Rect(r.x+16f,r.y+278f,r.width-32f,154f));
            // Sending requires no pending request and a subject and description that are not just
            // whitespace.
            bool ok=!OnlineManager.IsBusy&&!string.IsNullOrWhiteSpace(supportSubject)&&!string.IsNullOrWhiteSpace(supportDescription);
            // On success, the drafts are cleared and the selection is reset to 0, so the next
            // frame shows the first ticket in the list, or this form again if the list is still
            // empty. On failure, the returned error becomes the status text.
            if(ManualButton(new Rect(r.x+16f,r.yMax-58f,190f,40f),OnlineManager.IsBusy?"Bitte warten …":"Ticket senden",ok))
            {string error;if(OnlineManager.CreateSupportTicket(supportCategories[supportCategoryIndex],supportSubject,supportDescription,out error)){supportMessage="Ticket wird gesendet …";supportSubject=string.Empty;supportDescription=string.Empty;selectedSupportTicketId=0;}else supportMessage=error;}
            // The fill-in hint appears only when sending is blocked, nothing is pending and there
            // is no status message. Otherwise the status message is shown.
            if(!ok&&!OnlineManager.IsBusy&&string.IsNullOrWhiteSpace(supportMessage))GUI.Label(new Rect(r.x+218f,r.yMax-54f,r.width-234f,36f),"Betreff und Beschreibung ausfüllen.");else GUI.Label(new Rect(r.x+218f,r.yMax-54f,r.width-234f,36f),supportMessage??string.Empty);
        }

        private static void DrawSupportInputBox(Rect rect,string value,bool active,string placeholder)
        {
            var oldColor=GUI.color;
            // Uses a blue tint and a caret without a leading space, unlike the guild field.
            if(active)GUI.color=new Color(.72f,.88f,1f,1f);
            GUI.Box(rect,GUIContent.none,GUI.skin.box);GUI.color=oldColor;
            string text=string.IsNullOrEmpty(value)?placeholder:value;
            if(active)text+="|";
            GUI.Label(new Rect(rect.x+8f,rect.y+5f,rect.width-16f,rect.height-10f),text);
        }

        private static void DrawSupportKeyboard(Rect area)
        {
            string[] keyboardRows=supportUppercase
                ? new[]{"QWERTZUIOP","ASDFGHJKL","YXCVBNMÄÖÜ"}
                : new[]{"qwertzuiop","asdfghjkl","yxcvbnmäöü"};
            for(int i=0;i<keyboardRows.Length;i++)
            {
                var row=keyboardRows[i];
                // The row width minus 4-pixel gaps is split evenly among the keys. A 400-pixel row
                // of 10 keys gives (400-36)/10 = 36.4 pixels per key.
                float keyWidth=(area.width-(row.Length-1)*4f)/row.Length;
                float y=area.y+i*34f;
                for(int k=0;k<row.Length;k++)
                {
                    string letter=row[k].ToString();
                    if(ManualButton(new Rect(area.x+k*(keyWidth+4f),y,keyWidth,30f),letter,true))AppendSupportCharacter(letter);
                }
            }
            // Three letter rows at 34-pixel spacing end at 102, and 3 more pixels separate the
            // action row. Four action buttons share the width less three 4-pixel gaps.
            float actionsY=area.y+102f+3f;
            float actionWidth=(area.width-12f)/4f;
            if(ManualButton(new Rect(area.x,actionsY,actionWidth,32f),supportUppercase?"klein":"GROSS",true))supportUppercase=!supportUppercase;
            if(ManualButton(new Rect(area.x+actionWidth+4f,actionsY,actionWidth,32f),"← Löschen",true))RemoveSupportCharacter();
            if(ManualButton(new Rect(area.x+2f*(actionWidth+4f),actionsY,actionWidth,32f),"Leerzeichen",true))AppendSupportCharacter(" ");
            // Switches between subject and description. From any other field, including the reply,
            // it jumps to the subject.
            if(ManualButton(new Rect(area.x+3f*(actionWidth+4f),actionsY,actionWidth,32f),supportActiveField==1?"Beschreibung ↓":"Betreff ↑",true))supportActiveField=supportActiveField==1?2:1;
        }

        /// <summary>
        /// Subject is capped at 100 characters and description at 2000. Any other field value, 0
        /// included, appends to supportReply, capped at 1500. Null drafts are treated as empty.
        /// </summary>
        private static void AppendSupportCharacter(string character)
        {
            if(supportActiveField==1)
            {
                if((supportSubject??string.Empty).Length<100)supportSubject=(supportSubject??string.Empty)+character;
            }
            else if(supportActiveField==2)
            {
                if((supportDescription??string.Empty).Length<2000)supportDescription=(supportDescription??string.Empty)+character;
            }
            else
            {
                if((supportReply??string.Empty).Length<1500)supportReply=(supportReply??string.Empty)+character;
            }
        }

        private static void RemoveSupportCharacter()
        {
            // Mirrors AppendSupportCharacter's field choice, so any field other than 1 or 2 trims
            // the reply.
            if(supportActiveField==1)
            {
                if(!string.IsNullOrEmpty(supportSubject))supportSubject=supportSubject.Substring(0,supportSubject.Length-1);
            }
            else if(supportActiveField==2)
            {
                if(!string.IsNullOrEmpty(supportDescription))supportDescription=supportDescription.Substring(0,supportDescription.Length-1);
            }
            else if(!string.IsNullOrEmpty(supportReply))supportReply=supportReply.Substring(0,supportReply.Length-1);
        }
    }
}
