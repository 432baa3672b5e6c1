/*
 * Sends locally queued market orders to the companion site and posts other account-bound writes,
 * checking each time that the signed-in Discord account has not changed. A manual send queues
 * every order and clears the wait, while a timer tick flushes whatever is pending. A flush drops
 * entries that fail validation, sends at most 40 orders of one region, and removes only those
 * still unchanged in the queue. Failures leave the queue in place and push the next attempt back
 * one minute. Call association links the running play session to an open call the player has
 * joined.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace ZalviVan
{
    public partial class FormApp
    {
        private async void SendSiteMarketNow()
        {
            if (!siteMarketEnabled.Checked)
            {
                siteMarketStatus.Text = "Active la synchronisation avant cet envoi.";
                return;
            }
            if (playerSession == null)
            {
                siteMarketStatus.Text = "Connecte ton compte Discord.";
                return;
            }
            QueueSiteMarket(marketBook.Orders, false);
            // Resetting the wait to the minimum lets the flush below run at once instead of
            // waiting out an earlier delay.
            siteMarketAfter = DateTime.MinValue;
            await FlushSiteMarket();
        }

        private async void SiteMarketTick(object sender, EventArgs e)
        {
            await FlushSiteMarket();
        }

        private async Task FlushSiteMarket()
        {
            // The busy flag keeps a timer tick and a manual send from overlapping, and the time
            // gate enforces the delay set by the previous flush.
            if (siteMarketBusy || IsDisposed || siteMarketEnabled == null || !siteMarketEnabled.Checked || siteMarketPending.Count == 0 || DateTime.UtcNow < siteMarketAfter)
                return;
            // Pending entries belong to siteMarketActor; after a sign-out or account switch the
            // queue is discarded rather than sent under another account.
            if (playerSession == null || playerSession.actor != siteMarketActor)
            {
                siteMarketPending.Clear();
                siteMarketActor = null;
                siteMarketStatus.Text = "Le compte a changé. Consulte à nouveau le marché.";
                return;
            }
            siteMarketBusy = true;
            // Even after a success the next flush waits 30 seconds; the catch extends this to one
            // minute.
            siteMarketAfter = DateTime.UtcNow.AddSeconds(30);
            var actor = siteMarketActor;
            try
            {
                var orders = new List<LanleTo.MarketOrder>();
                // Looping over a copy lets invalid entries be removed during the loop; an entry
                // whose Map throws is dropped for good, not retried.
                foreach (var pending in siteMarketPending.ToArray())
                {
                    try
                    {
                        SiteMarketRules.Map(pending.Value, DateTime.UtcNow);
                        orders.Add(pending.Value);
                    }
                    catch
                    {
                        siteMarketPending.Remove(pending.Key);
                    }
                }
                if (orders.Count == 0)
                    return;
                // A batch holds only the first valid order's region, capped at 40: with 55 valid
                // orders from that region, 40 are sent and 15 wait for later flushes.
                var region = orders[0].Region;
                var sent = orders.Where(order => order.Region == region).Take(40).ToArray();
                var batch = SiteMarketRules.Batch(sent, DateTime.UtcNow);
                var token = await centralBrowser.RegisterSessionCookie();
                var session = await CompanionHttp.Get<PlayerSession>("/api/manager/session", token);
                PlayerConnectionRules.Session(session);
                // Rechecked after the awaits, since the user may switch accounts, sign out or turn
                // sync off while requests are pending.
                if (session.actor != actor || playerSession == null || playerSession.actor != actor || !siteMarketEnabled.Checked || token != await centralBrowser.RegisterSessionCookie())
                    throw new Exception("Compte Discord ou synchronisation modifiés : envoi annulé.");
                var ack = await CompanionHttp.Post<SiteMarketAck>("/api/manager/market-observations", token, session.csrf, batch);
                HubRules.Proof(ack.actor, ack.checked_at, actor);
                // Any accepted count other than the batch size counts as a failure, so the whole
                // batch stays queued.
                if (ack.accepted != sent.Length)
                    throw new Exception("Réponse de synchronisation incomplète.");
                if (IsDisposed)
                    return;
                foreach (var order in sent)
                {
                    LanleTo.MarketOrder current;
                    // Keys join region and id with "|"; an entry replaced by a newer object during
                    // the send stays pending.
                    if (siteMarketPending.TryGetValue(order.Region + "|" + order.Id, out current) && ReferenceEquals(current, order))
                        siteMarketPending.Remove(order.Region + "|" + order.Id);
                }
                siteMarketStatus.Text = ack.accepted + " offre(s) synchronisée(s) à " + DateTime.Now.ToString("HH:mm:ss") + " · " + siteMarketPending.Count + " en attente. Relance le calcul sur le site.";
            }
            catch (Exception ex)
            {
                if (!IsDisposed)
                    siteMarketStatus.Text = "Prix locaux conservés. Synchronisation à reprendre : " + ex.Message;
                siteMarketAfter = DateTime.UtcNow.AddMinutes(1);
            }
            finally
            {
                siteMarketBusy = false;
            }
        }

        /// <summary>
        /// Confirms the server session matches the local actor before posting, then checks the
        /// cookie and local session again afterwards; any mismatch throws instead of returning the
        /// ack.
        /// </summary>
        private async Task<NativeAck> NativeWrite(string path, object value)
        {
            if (playerSession == null)
                throw new Exception("Connecte Discord.");
            var actor = playerSession.actor;
            var token = await centralBrowser.RegisterSessionCookie();
            var session = await CompanionHttp.Get<PlayerSession>("/api/manager/session", token);
            PlayerConnectionRules.Session(session);
            if (session.actor != actor)
                throw new Exception("Le compte Discord a changé.");
            var ack = await CompanionHttp.Post<NativeAck>(path, token, session.csrf, value);
            HubRules.Proof(ack.actor, ack.checked_at, actor);
            if (token != await centralBrowser.RegisterSessionCookie() || playerSession == null || playerSession.actor != actor)
                throw new Exception("Le compte Discord a changé. Actualise avant une nouvelle action.");
            return ack;
        }

        private async Task AssociateCallAsync(PlayerCall row)
        {
            try
            {
                // Association needs a running session, an open call the player joined, and a Yes
                // in the confirmation box before anything is changed.
                if (playCurrent == null || playCurrent.Ended != null)
                    throw new Exception("Commence ta session commune avant de l’associer au call.");
                var options = await HubGet<CallOptions>("/api/manager/hub?kind=call&guild_id=" + row.guild_id + "&id=" + row.id);
                HubRules.Options(options, playerSession.actor);
                if (options.status != "Ouvert" || !options.joined)
                    throw new Exception("Inscris-toi à ce call avant d’y associer ta session.");
                if (MessageBox.Show(this, "Associer la session de " + playCurrent.Player + " au call « " + row.title + " » ? Aucun bilan ne sera publié automatiquement.", "Associer ma sortie", MessageBoxButtons.YesNo) != DialogResult.Yes)
                    return;
                playCurrent.CallActor = options.actor;
                playCurrent.CallGuild = row.guild_id;
                playCurrent.CallId = row.id;
                playCurrent.CallTitle = row.title;
                playCurrent.CallUrl = row.url;
                // The call link is stored on the session, saved and redrawn before the
                // confirmation appears.
                universeDirty = true;
                SaveUniverse();
                RenderPlay();
                MessageBox.Show(this, "Session associée. Son bilan sera disponible dans Mes sessions.");
            }
            catch (Exception ex)
            {
                // Precondition failures and request errors all end here as a message box, so
                // nothing escapes the async method.
                MessageBox.Show(this, ex.Message, "Associer le call");
            }
        }
    }
}
