/*
 * Wraps calls to the companion server's manager hub for this form and hosts three modal dialogs:
 * connection state, call reminders and common-price settings. HubGet and HubAction share hubPause,
 * hubBotState and hubLastSync, and both refresh the badge through UpdateConnectionBadge. Each
 * captures the session actor and session cookie before awaiting the server, then compares them
 * afterwards, so a reply that arrives after an account switch is rejected. HubAction posts one
 * keyed operation and polls it until the server reports it is no longer pending. The dialogs
 * record the user's choice in local flags and act on it only after ShowDialog returns.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace ZalviVan {
  public partial class FormApp : Form {
    /// <summary>
    /// Reads path using the current session cookie. A CompanionRequestError marks the bot
    /// unavailable and starts a pause of e.Pause seconds before it is rethrown. Any other exception
    /// passes through and leaves the shared state unchanged.
    /// </summary>
    async Task<T> HubGet<T>(string path) {
      if (playerSession == null)
        throw new CompanionRequestError("Connecte Discord pour utiliser cet outil.", 401, 60);
      // While a pause is running, every read fails here without any network traffic.
      if (DateTime.UtcNow < hubPause)
        throw new Exception("Le serveur demande une pause. Réessaie dans une minute.");
      var actor = playerSession.actor;
      var raw = await centralBrowser.RegisterSessionCookie();
      try {
        var value = await CompanionHttp.Get<T>(path, raw);
        // The session can be cleared or replaced during the await. The cookie is read again and
        // compared as a string, so a changed login throws instead of returning another account's
        // data.
        var same = playerSession != null && actor == playerSession.actor
          && raw == await centralBrowser.RegisterSessionCookie();
        if (!same)
          throw new Exception("Le compte Discord a changé.");
        hubLastSync = DateTime.UtcNow;
        // Only hub and my-calls paths set the bot to connected. Other successful reads update only
        // the last-sync time.
        if (path.Contains("/hub") || path.Contains("/my-calls"))
          hubBotState = "Connecté";
        UpdateConnectionBadge();
        return value;
      } catch (CompanionRequestError e) {
        hubBotState = "Indisponible";
        // For example, if Pause is 30, every HubGet or HubAction within the next 30 seconds throws
        // before sending anything.
        hubPause = DateTime.UtcNow.AddSeconds(e.Pause);
        UpdateConnectionBadge();
        throw;
      }
    }

    async Task<HubContext> LoadHubContext() {
      var context = await HubGet<HubContext>("/api/manager/hub?kind=context");
      // The returned actor and timestamp are checked against the local session before the sizes
      // are checked.
      HubRules.Proof(context.actor, context.checked_at, playerSession.actor);
      // Null arrays, more than 100 guilds or more than 50 categories are rejected. hubContext is
      // assigned only after every check has passed.
      if (context.guilds == null || context.guilds.Length > 100
          || context.categories == null || context.categories.Length > 50)
        throw new Exception("Serveurs Discord non vérifiables.");
      hubContext = context;
      return context;
    }

    /// <summary>
    /// The pause, busy and session checks all run before hubActionBusy is set, so an early throw
    /// never leaves the flag stuck.
    /// </summary>
    async Task HubAction(string gid, string kind, string id, string revision, string action, object payload) {
      if (DateTime.UtcNow < hubPause)
        throw new Exception("Le serveur demande une pause. Réessaie dans une minute.");
      if (hubActionBusy)
        throw new Exception("Une action est déjà en cours. Attends sa confirmation.");
      if (playerSession == null)
        throw new Exception("Connecte Discord.");
      hubActionBusy = true;
      var actor = playerSession.actor;
      // The same id is sent as the idempotency key and used as the polling path, so every poll
      // reads this exact operation.
      var operationId = Guid.NewGuid().ToString("N");
      try {
        try {
          var raw = await centralBrowser.RegisterSessionCookie();
          // A fresh session read supplies the current csrf token and confirms the actor is
          // unchanged before the post.
          var current = await CompanionHttp.Get<PlayerSession>("/api/manager/session", raw);
          PlayerConnectionRules.Session(current);
          if (current.actor != actor)
            throw new Exception("Le compte Discord a changé.");
          var result = await CompanionHttp.Post<HubOperation>("/api/manager/hub/action", raw, current.csrf,
            new { guild_id = gid, kind = kind, id = id, revision = revision,
              action = action, payload = payload, idempotency_key = operationId });
          // Attempt 0 checks the post's own reply. Each later pass polls again after 3 seconds. If
          // the status is still pending at attempt 19, the method gives up after 19 polls, which
          // is about 57 seconds of waiting.
          for (var attempt = 0; ; attempt++) {
            // Each receipt, including the first, goes through HubRules.Receipt before its status
            // is read.
            HubRules.Receipt(result, actor, operationId);
            var same = playerSession != null && actor == playerSession.actor
              && raw == await centralBrowser.RegisterSessionCookie();
            if (!same)
              throw new Exception("Le compte Discord a changé. Actualise avant de refaire une action.");
            if (result.status != "pending")
              break;
            if (attempt >= 19)
              throw new Exception("L’enregistrement continue sur le serveur. Actualise le call ou la demande avant une nouvelle action.");
            status.Text = "Enregistrement en cours… tu peux continuer à consulter tes relevés.";
            await Task.Delay(3000);
            result = await CompanionHttp.Get<HubOperation>("/api/manager/hub/operation/" + operationId, raw);
          }
          hubLastSync = DateTime.UtcNow;
          hubBotState = "Connecté";
          UpdateConnectionBadge();
          // Any final status other than done is shown with the warning title and icon.
          MessageBox.Show(this, result.message ?? "Action enregistrée.",
            result.status == "done" ? "SOLNERA Manager" : "Vérification nécessaire",
            MessageBoxButtons.OK,
            result.status == "done" ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        } catch (CompanionRequestError) {
          // Unlike HubGet, the pause here is always 60 seconds whatever the error reports. The
          // rethrown message warns that the action may already have been saved.
          hubPause = DateTime.UtcNow.AddSeconds(60);
          throw new Exception("La confirmation n’est pas arrivée. Actualise le call ou la demande avant une nouvelle action : elle a pu être enregistrée.");
        }
      }
      finally {
        // Cleared on every exit path, success or failure, so the next action is allowed.
        hubActionBusy = false;
      }
    }

    async void ManagerConnectionMenu(object o, EventArgs e) => await ShowConnectionState();

    async Task ShowConnectionState() {
      using (var form = HubDialog("Mes connexions SOLNERA", 535)) {
        var panel = HubBody(form);
        HubNote(panel, "Albion : " + (gameWatch.Unknown ? "détection indisponible"
          : (gameWatch.Present ? "jeu détecté" : "jeu fermé"))
            + "\nRelevés : combats " + (CombatRunning ? "actifs" : "arrêtés")
            + ", silvers " + (SilverRunning ? "actifs" : "arrêtés")
            + ", marché " + (MarketRunning ? "actif" : "arrêté"), 75);
        HubNote(panel, "Discord : " + (playerSession == null ? "à connecter" : playerSession.name)
          + "\nBot : " + hubBotState + "\n"
          + (hubLastSync == DateTime.MinValue ? "Dernière lecture serveur réussie : aucune"
            : "Dernière lecture serveur réussie : " + hubLastSync.ToLocalTime().ToString("dd/MM HH:mm:ss")), 82);
        HubNote(panel, "Les sites intégrés réutilisent ta connexion Discord. Les relevés locaux continuent lorsque le bot est indisponible.\nLes rappels fonctionnent quand Compagnon reste ouvert, même réduit.", 66);
        // The buttons only set these flags and close the dialog. The network work below runs after
        // ShowDialog returns.
        var reconnect = false;
        var verify = false;
        HubButton(panel, playerSession == null ? "Connecter Discord"
          : "Reconnecter Discord", () => { reconnect = true; form.DialogResult = DialogResult.OK; });
        HubButton(panel, "Vérifier le bot", () => { verify = true; form.DialogResult = DialogResult.OK; });
        HubButton(panel, "Régler mes rappels", EditCallReminders);
        HubButton(panel, "Fermer", () => form.Close());
        ManagerStyle.Apply(form);
        form.ShowDialog(this);
        try {
          if (reconnect) {
            // The current call and demand displays are cleared before reconnecting, so nothing
            // from the old account stays on screen.
            ClearNativeCalls();
            ClearDemandCards();
            await OpenPlayerConnection();
          } else if (verify) {
            var context = await LoadHubContext();
            MessageBox.Show(this, context.guilds.Length + " serveur(s) accessible(s)."
                + (context.partial ? " Certains serveurs n’ont pas répondu." : ""),
              "Connexion au bot");
          }
        } catch (Exception e) { MessageBox.Show(this, e.Message, "Connexions"); }
        // Runs after either branch, and also after an error, so the badge reflects whatever state
        // the attempt left behind.
        UpdateConnectionBadge();
      }
    }

    /// <summary>
    /// The blocked check runs again when OK is pressed, so preferences are never saved while the
    /// settings file cannot be read.
    /// </summary>
    void OpenCallButton(object o, EventArgs e) {
      if (reminderBlocked) {
        MessageBox.Show(this, "Le fichier de réglages existant est illisible. Il est conservé : ouvre Aide & sauvegardes pour le récupérer.");
        return;
      }
      using (var form = HubDialog("Mes rappels de calls", 500)) {
        var panel = HubBody(form);
        var enabled = new CheckBox(); enabled.Text = "Avertir quelques minutes avant un appel de mes guildes"; enabled.Checked = callReminderPrefs.Enabled;
        var delay = new ComboBox(); delay.DropDownStyle = ComboBoxStyle.DropDownList;
        // The items are boxed ints, which the cast back to int when saving relies on.
        foreach (var value in new[] { 5, 10, 15, 30 }) delay.Items.Add(value);
        delay.SelectedItem = callReminderPrefs.Minutes; delay.Width = 110;
        var sound = new CheckBox(); sound.Text = "Jouer un son (même en mode silencieux)"; sound.Checked = callReminderPrefs.Sound;
        var changes = new CheckBox(); changes.Text = "Prévenir si un appel est annulé ou modifié"; changes.Checked = callReminderPrefs.Changes;
        HubNote(panel, "Un son discret annonce chaque nouvel appel dans Mes calls. L’avance ci-dessous concerne les appels de tes guildes et fonctionne quand Compagnon reste ouvert, même réduit.", 66);
        panel.Controls.Add(enabled);
        var row = new FlowLayoutPanel(); row.AutoSize = true; panel.Controls.Add(row);
        var label = HubNote(row, "Avertir", 18); label.Width = 50; row.Controls.Add(delay);
        var tail = HubNote(row, "min avant", 18); tail.Width = 78; row.Controls.Add(tail);
        panel.Controls.Add(sound); panel.Controls.Add(changes);
        HubButton(panel, "OK", () => {
          if (reminderBlocked) {
            MessageBox.Show(form, "Le fichier de réglages existant est illisible. Il est conservé : ouvre Aide & sauvegardes pour le récupérer.");
            return;
          }
          // The shared preferences are changed in place only on OK. Closing with Fermer leaves
          // them untouched.
          callReminderPrefs.Enabled = enabled.Checked;
          callReminderPrefs.Sound = sound.Checked;
          callReminderPrefs.Changes = changes.Checked;
          callReminderPrefs.Minutes = (int)delay.SelectedItem;
          SaveReminders();
          form.DialogResult = DialogResult.OK;
        });
        HubButton(panel, "Fermer", () => form.Close());
        ManagerStyle.Apply(form);
        form.ShowDialog(this);
      }
    }

    void MarketValuationMenu(object o, EventArgs e) {
      using (var dialog = HubDialog("Prix communs", 500)) {
        var panel = HubBody(dialog);
        var method = new ManagerComboBox(); method.Width = 280;
        method.DropDownStyle = ComboBoxStyle.DropDownList;
        method.Items.Add("Moyenne pondérée standard"); method.Items.Add("Une ville compatible avec CSV");
        var city = new ManagerTextBox(); city.Width = 280;
        // A stored method of "city" selects the second entry. Any other value falls back to the
        // weighted average.
        method.SelectedIndex = valuationSettings.Method == "city" ? 1 : 0;
        city.Text = valuationSettings.City;
        city.Enabled = method.SelectedIndex == 1;
        // The city box is editable only while the city method is selected. Its text is still
        // trimmed and saved when the average method is chosen.
        method.SelectedIndexChanged += (ss, ee) => { city.Enabled = method.SelectedIndex == 1; };
        panel.Controls.Add(method);
        panel.Controls.Add(city);
        var save = new Button(); save.Text = "Enregistrer"; save.AutoSize = true;
        save.Click += (ss, ee) => {
          try {
            var settings = new ValuationSettings { Method = method.SelectedIndex == 0 ? "average" : "city",
              City = city.Text.Trim() };
            ValuationSettings.Validate(settings);
            // Validation runs before the file is written, and the file is written before the
            // in-memory settings are replaced. A failure at either step keeps the old settings and
            // leaves the dialog open with the error shown.
            Model.AtomicWrite(ValuationPath, Model.Json().Serialize(settings));
            valuationSettings = settings; RefreshValuationSettings();
            dialog.DialogResult = DialogResult.OK;
          } catch (Exception ex) { MessageBox.Show(dialog, ex.Message, "Prix communs"); }
        };
        panel.Controls.Add(save);
        ManagerStyle.Apply(dialog);
        dialog.ShowDialog(this);
      }
    }

  }
}
