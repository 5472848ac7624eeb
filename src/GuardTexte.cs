/*
 * Builds a lookup of display texts once, in the static constructor, keyed first by language code
 * and then by text key, and hands it out as JSON text for embedding in the status page. Each entry
 * is added in all four languages at once, so every key present exists in de, en, fr and it alike.
 * The serialized form is produced on the first request and reused afterwards. The enum at the end
 * gives fixed numeric values to the page's cases.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace DrameZo
{
    /// <summary>
    /// The static constructor runs before the first access to AlsJson, so the table is already
    /// complete when it is serialized.
    /// </summary>
    internal static class GuardTexte
    {
        /// <summary>
        /// The outer key is the language code and the inner key is the text key. It is filled only
        /// by Add through Ensure, and only from the static constructor.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Tabelle;

        /// <summary>
        /// Holds the serialized table; it is null until the first AlsJson call. The table does not
        /// change after construction, so the cached text cannot fall behind it.
        /// </summary>
        private static string _json;

        /// <summary>
        /// The page reads entries by key, so regrouping these calls changes nothing it shows.
        /// </summary>
        static GuardTexte()
        {
            // Must exist before the first Add, because Ensure reads this field.
            Tabelle = new Dictionary<string, Dictionary<string, string>>();

            // -- Markenname (sprachneutral, ASCII) --
            Add("marke", "Tordenia", "Tordenia", "Tordenia", "Tordenia");
            // Used as the accessible label of the language button row; the buttons themselves show
            // the bare codes.
            Add("sprache_label", "Sprache", "Language", "Langue", "Lingua");

            // -- Beruhigungsblock: immer gleich zu Beginn --
            Add("beruhigung_daten",
                "Ihre Buchhaltung ist vollst\u00e4ndig und unver\u00e4ndert. "
                + "Es fehlt nur ein Programmteil auf diesem Computer.",
                "Your accounting data is complete and unchanged. "
                + "Only a program component on this computer is missing.",
                "Votre comptabilit\u00e9 est compl\u00e8te et inchang\u00e9e. "
                + "Il manque seulement un composant du programme sur cet ordinateur.",
                "La sua contabilit\u00e0 \u00e8 completa e invariata. "
                + "Manca soltanto un componente del programma su questo computer.");
            // Shown by the page's default branch, which covers 'unbekannt' and any case string it
            // does not recognise. Unlike beruhigung_daten, it names no missing component.
            Add("beruhigung_unbekannt",
                "Ihre Buchhaltung ist vollst\u00e4ndig und unver\u00e4ndert. "
                + "Was auf diesem Computer nicht antwortet, k\u00f6nnen wir gerade nicht benennen.",
                "Your accounting data is complete and unchanged. "
                + "What is not responding on this computer cannot be named right now.",
                "Votre comptabilit\u00e9 est compl\u00e8te et inchang\u00e9e. "
                + "Ce qui ne r\u00e9pond pas sur cet ordinateur ne peut pas \u00eatre nomm\u00e9 pour le moment.",
                "La sua contabilit\u00e0 \u00e8 completa e invariata. "
                + "Al momento non possiamo indicare che cosa non risponda su questo computer.");
            // Only the 'startet' case uses this reassurance; its description has no button.
            Add("beruhigung_start",
                "Es ist nichts schiefgegangen. Bitte lassen Sie dieses Fenster offen.",
                "Nothing has gone wrong. Please leave this window open.",
                "Rien ne s'est mal pass\u00e9. Veuillez laisser cette fen\u00eatre ouverte.",
                "Non \u00e8 andato storto nulla. Lasci aperta questa finestra.");

            // -- Fall: Docker aus --
            Add("docker_aus_kopf",
                "Tordenia ist noch nicht gestartet",
                "Tordenia has not started yet",
                "Tordenia n'a pas encore d\u00e9marr\u00e9",
                "Tordenia non \u00e8 ancora avviato");
            // Paired with the 'docker_aus' case, which also shows the start button and the
            // duration hint.
            Add("docker_aus_was",
                "Der Hintergrunddienst, in dem Tordenia l\u00e4uft, ist nicht aktiv. "
                + "Das kommt vor, wenn der Computer neu gestartet wurde.",
                "The background service that Tordenia runs in is not active. "
                + "This happens after the computer has been restarted.",
                "Le service en arri\u00e8re-plan dans lequel Tordenia fonctionne n'est pas actif. "
                + "Cela arrive apr\u00e8s un red\u00e9marrage de l'ordinateur.",
                "Il servizio in secondo piano in cui Tordenia funziona non \u00e8 attivo. "
                + "Succede dopo il riavvio del computer.");

            // -- Fall: Dienste aus --
            Add("dienste_aus_kopf",
                "Tordenia ist gestoppt",
                "Tordenia is stopped",
                "Tordenia est arr\u00eat\u00e9",
                "Tordenia \u00e8 fermo");
            // The 'dienste_aus' case shows this with the same start button and the same 'start'
            // action as 'docker_aus'.
            Add("dienste_aus_was",
                "Der Hintergrunddienst l\u00e4uft, aber die Programmteile von Tordenia sind angehalten.",
                "The background service is running, but the Tordenia program components are stopped.",
                "Le service en arri\u00e8re-plan fonctionne, mais les composants du programme Tordenia sont arr\u00eat\u00e9s.",
                "Il servizio in secondo piano funziona, ma i componenti del programma Tordenia sono fermi.");

            // -- Startknopf --
            Add("knopf_starten",
                "Tordenia jetzt starten",
                "Start Tordenia now",
                "D\u00e9marrer Tordenia maintenant",
                "Avvia Tordenia adesso");
            // Shown under the main button only in the three cases whose description sets dauer:
            // 'docker_aus', 'dienste_aus' and 'startet'.
            Add("dauer_hinweis",
                "Der Start dauert ein bis zwei Minuten.",
                "Starting takes one to two minutes.",
                "Le d\u00e9marrage prend une \u00e0 deux minutes.",
                "L'avvio richiede da uno a due minuti.");

            // -- Fall: startet --
            Add("startet_kopf",
                "Tordenia wird gestartet",
                "Tordenia is starting",
                "Tordenia d\u00e9marre",
                "Tordenia si sta avviando");
            // The promise depends on the page polling and forwarding once a poll reports 'bereit';
            // a preview does neither.
            Add("startet_was",
                "Die Programmteile melden sich der Reihe nach bereit. "
                + "Diese Seite \u00f6ffnet Tordenia von selbst, sobald es so weit ist.",
                "The program components are reporting ready one after another. "
                + "This page opens Tordenia by itself as soon as it is ready.",
                "Les composants du programme se d\u00e9clarent pr\u00eats l'un apr\u00e8s l'autre. "
                + "Cette page ouvre Tordenia d'elle-m\u00eame d\u00e8s que tout est pr\u00eat.",
                "I componenti del programma si dichiarano pronti uno dopo l'altro. "
                + "Questa pagina apre Tordenia da sola non appena \u00e8 tutto pronto.");
            // {a} and {b} are filled by String.replace with a plain string, which replaces only
            // the first occurrence, so each placeholder must appear once. With bereit 2 and gesamt
            // 4, the English line reads '2 of 4 services ready'.
            Add("fortschritt",
                "{a} von {b} Diensten bereit",
                "{a} of {b} services ready",
                "{a} sur {b} services pr\u00eats",
                "{a} di {b} servizi pronti");

            // -- Fall: Stoerung --
            Add("stoerung_kopf",
                "Tordenia konnte nicht vollst\u00e4ndig starten",
                "Tordenia could not start completely",
                "Tordenia n'a pas pu d\u00e9marrer compl\u00e8tement",
                "Tordenia non \u00e8 riuscito ad avviarsi completamente");
            // Used by the 'stoerung' case, whose help section opens by itself once.
            Add("stoerung_was",
                "Ein Programmteil meldet sich nicht. Es wurde nichts gebucht "
                + "und nichts ver\u00e4ndert.",
                "One program component is not responding. Nothing was posted "
                + "and nothing was changed.",
                "Un composant du programme ne r\u00e9pond pas. Rien n'a \u00e9t\u00e9 comptabilis\u00e9 "
                + "et rien n'a \u00e9t\u00e9 modifi\u00e9.",
                "Un componente del programma non risponde. Non \u00e8 stato registrato nulla "
                + "e non \u00e8 stato modificato nulla.");
            // Despite its wording, this button sends the same 'start' action as knopf_starten, so
            // it also disables itself until the next state arrives.
            Add("knopf_nochmals",
                "Nochmals versuchen",
                "Try again",
                "R\u00e9essayer",
                "Riprova");

            // -- Fall: unbekannt --
            Add("unbekannt_kopf",
                "Der Zustand l\u00e4sst sich nicht feststellen",
                "The state cannot be determined",
                "L'\u00e9tat ne peut pas \u00eatre d\u00e9termin\u00e9",
                "Non \u00e8 possibile determinare lo stato");
            // Also shown when the page itself sets the case to 'unbekannt' after three failed
            // polls, together with the connection message.
            Add("unbekannt_was",
                "Tordenia kann auf diesem Computer nicht ermitteln, welcher Programmteil "
                + "fehlt. Wir vermuten hier nichts.",
                "Tordenia cannot determine which program component is missing on this computer. "
                + "We do not guess here.",
                "Tordenia ne peut pas d\u00e9terminer quel composant du programme manque sur cet ordinateur. "
                + "Nous ne faisons aucune supposition.",
                "Tordenia non riesce a stabilire quale componente del programma manchi su questo computer. "
                + "Non facciamo supposizioni.");
            // Sends the action 'erneut'. The page posts it like any other action and shows
            // laeuft_start as immediate feedback.
            Add("knopf_pruefen",
                "Erneut pr\u00fcfen",
                "Check again",
                "V\u00e9rifier \u00e0 nouveau",
                "Verifica di nuovo");

            // -- Fall: nicht eingerichtet --
            Add("fehlt_kopf",
                "Tordenia ist auf diesem Computer nicht fertig eingerichtet",
                "Tordenia is not fully set up on this computer",
                "Tordenia n'est pas enti\u00e8rement configur\u00e9 sur cet ordinateur",
                "Tordenia non \u00e8 completamente configurato su questo computer");
            // The 'nicht_eingerichtet' case shows this without a main button, leaving the opened
            // help section as the only action.
            Add("fehlt_was",
                "Ein ben\u00f6tigter Programmteil ist nicht installiert. Bitte richten Sie Tordenia "
                + "erneut ein oder wenden Sie sich an den Support.",
                "A required program component is not installed. Please set up Tordenia again "
                + "or contact support.",
                "Un composant n\u00e9cessaire du programme n'est pas install\u00e9. Veuillez configurer Tordenia "
                + "\u00e0 nouveau ou contacter l'assistance.",
                "Un componente necessario del programma non \u00e8 installato. Configuri di nuovo Tordenia "
                + "oppure contatti l'assistenza.");

            // -- Fall: Einrichtung offen. Kein Startknopf: was hier steht, ist,
            //    was zu tun ist. --
            Add("einrichtung_kopf",
                "Die Einrichtung von Tordenia ist nicht abgeschlossen",
                "The setup of Tordenia is not complete",
                "L'installation de Tordenia n'est pas termin\u00e9e",
                "La configurazione di Tordenia non \u00e8 completata");
            // Used by 'einrichtung_fehlt', also without a button. If the state carries a non-empty
            // einrichtungGrund, that raw text follows under einrichtung_grund_label.
            Add("einrichtung_was",
                "Tordenia wurde auf diesem Computer noch nicht fertig eingerichtet. Es ist "
                + "deshalb kein Programmteil vorhanden, der sich starten liesse. Bitte "
                + "f\u00fchren Sie das Installationsprogramm noch einmal aus.",
                "Tordenia has not been fully set up on this computer yet. There is therefore "
                + "no program component that could be started. Please run the installer "
                + "once more.",
                "Tordenia n'a pas encore \u00e9t\u00e9 enti\u00e8rement install\u00e9 sur cet ordinateur. "
                + "Il n'existe donc aucun composant du programme qui pourrait d\u00e9marrer. "
                + "Veuillez ex\u00e9cuter \u00e0 nouveau le programme d'installation.",
                "Tordenia non \u00e8 ancora stato configurato completamente su questo computer. "
                + "Non esiste quindi alcun componente del programma che possa essere avviato. "
                + "Esegua di nuovo il programma di installazione.");
            // The label and the reason are shown together, and only when the case is
            // 'einrichtung_fehlt' and einrichtungGrund is non-empty; otherwise both stay hidden.
            Add("einrichtung_grund_label",
                "Bei der Einrichtung wurde gemeldet",
                "The setup reported",
                "L'installation a signal\u00e9",
                "L'installazione ha segnalato");
            // Takes the place of beruhigung_daten for the setup case only.
            Add("beruhigung_einrichtung",
                "Auf diesem Computer wurde noch nichts gebucht und nichts ver\u00e4ndert.",
                "Nothing has been posted and nothing has been changed on this computer.",
                "Rien n'a \u00e9t\u00e9 comptabilis\u00e9 et rien n'a \u00e9t\u00e9 modifi\u00e9 sur cet ordinateur.",
                "Su questo computer non \u00e8 stato registrato nulla e non \u00e8 stato modificato nulla.");

            // -- Fall: bereit --
            Add("bereit_kopf",
                "Tordenia ist bereit",
                "Tordenia is ready",
                "Tordenia est pr\u00eat",
                "Tordenia \u00e8 pronto");
            // Visible only briefly, because the page forwards 600 ms after drawing a 'bereit'
            // state.
            Add("bereit_was",
                "Diese Seite leitet Sie weiter.",
                "This page is forwarding you.",
                "Cette page vous redirige.",
                "Questa pagina la sta reindirizzando.");
            // Navigates through location.href, which adds a history entry, unlike the automatic
            // forward through location.replace.
            Add("knopf_oeffnen",
                "Tordenia \u00f6ffnen",
                "Open Tordenia",
                "Ouvrir Tordenia",
                "Apri Tordenia");

            // -- Hilft-nicht-Bereich -- immer unter der Statusmeldung, nicht als
            // eigenes Dashboard, nicht verschachtelt.
            Add("hilft_nicht_titel",
                "Das hat nicht geholfen",
                "That did not help",
                "Cela n'a pas aid\u00e9",
                "Questo non ha aiutato");
            // Body of the collapsible help area, which is shown in every case except 'bereit' and
            // 'startet'.
            Add("hilft_nicht_text",
                "Erstellen Sie ein Diagnosepaket. Es wird als Datei auf Ihrem Schreibtisch "
                + "abgelegt und enth\u00e4lt keine Zugangsdaten, keine Bexio-Verbindung und "
                + "keine Passw\u00f6rter. Senden Sie die Datei an support@helpdesk.example.",
                "Create a diagnostic package. It is saved as a file on your desktop and "
                + "contains no credentials, no Bexio connection and no passwords. "
                + "Send the file to support@helpdesk.example.",
                "Cr\u00e9ez un paquet de diagnostic. Il est enregistr\u00e9 comme fichier sur votre bureau "
                + "et ne contient aucun identifiant, aucune connexion Bexio et aucun mot de "
                + "passe. Envoyez le fichier \u00e0 support@helpdesk.example.",
                "Crei un pacchetto diagnostico. Viene salvato come file sulla sua scrivania "
                + "e non contiene credenziali, nessuna connessione Bexio e nessuna password. "
                + "Invii il file a support@helpdesk.example.");
            // Label of the diagnostic button, which is hidden only when the state's
            // diagnoseMoeglich is exactly false.
            Add("knopf_diagnose",
                "Diagnose erstellen",
                "Create diagnostics",
                "Cr\u00e9er un diagnostic",
                "Crea diagnostica");

            // -- Rueckmeldungen auf den Knopf --
            Add("laeuft_start",
                "Tordenia wird gestartet. Bitte einen Moment Geduld.",
                "Tordenia is being started. Please wait a moment.",
                "Tordenia est en cours de d\u00e9marrage. Veuillez patienter un instant.",
                "Tordenia si sta avviando. Attenda un momento.");
            // Set as feedback the moment the diagnostic action is posted, before any reply
            // arrives.
            Add("laeuft_diagnose",
                "Das Diagnosepaket wird erstellt. Ein Fenster \u00f6ffnet sich gleich.",
                "The diagnostic package is being created. A window will open shortly.",
                "Le paquet de diagnostic est en cours de cr\u00e9ation. Une fen\u00eatre va s'ouvrir.",
                "Il pacchetto diagnostico viene creato. Si aprir\u00e0 una finestra.");
            // Replaces the feedback whenever an action's reply lacks ok equal to true. This
            // includes a diagnostic request, even though the wording speaks of starting.
            Add("start_fehlgeschlagen",
                "Der Start ist nicht gelungen. Bitte erstellen Sie ein Diagnosepaket.",
                "Starting did not succeed. Please create a diagnostic package.",
                "Le d\u00e9marrage n'a pas r\u00e9ussi. Veuillez cr\u00e9er un paquet de diagnostic.",
                "L'avvio non \u00e8 riuscito. Crei un pacchetto diagnostico.");
            // Shown when an action post fails at network level, or after the third consecutive
            // failed poll; the next successful poll clears it.
            Add("keine_verbindung",
                "Diese Seite erreicht den Tordenia Starthelfer gerade nicht. "
                + "Bitte \u00f6ffnen Sie Tordenia \u00fcber das Symbol auf dem Schreibtisch.",
                "This page cannot reach the Tordenia start helper right now. "
                + "Please open Tordenia using the icon on your desktop.",
                "Cette page n'atteint pas l'assistant de d\u00e9marrage Tordenia pour le moment. "
                + "Veuillez ouvrir Tordenia avec l'ic\u00f4ne du bureau.",
                "Questa pagina non raggiunge l'assistente di avvio di Tordenia in questo momento. "
                + "Apra Tordenia con l'icona sulla scrivania.");

            // -- Browser-Titel der Starthelfer-Seite --
            Add("titel_seite", "Tordenia Start", "Tordenia start", "D\u00e9marrage de Tordenia", "Avvio di Tordenia");
        }

        /// <summary>The whole table as a JSON object: language -> key -> text.
        /// Rendered INSIDE the HTML, so it can never fall out of step with the page
        /// that reads it.</summary>
        public static string AlsJson()
        {
            // Every call after the first returns the same cached text.
            if (_json != null)
            {
                return _json;
            }
            // The nested dictionaries become nested JSON objects: language codes as properties,
            // each holding an object that maps text keys to texts.
            _json = new JavaScriptSerializer().Serialize(Tabelle);
            return _json;
        }

        /// <summary>
        /// Writes one key into all four language maps. A repeated key overwrites the earlier texts
        /// through the indexer instead of throwing.
        /// </summary>
        private static void Add(string key, string de, string en, string fr, string it)
        {
            // The first Add call creates the language maps in this order: de, en, fr, it.
            Ensure("de")[key] = de;
            Ensure("en")[key] = en;
            Ensure("fr")[key] = fr;
            Ensure("it")[key] = it;
        }

        /// <summary>
        /// Returns the map for one language, creating and registering it on first use, so Add needs
        /// no separate setup step.
        /// </summary>
        private static Dictionary<string, string> Ensure(string lang)
        {
            Dictionary<string, string> d;
            // TryGetValue avoids both a second lookup and an exception for a language not yet
            // present.
            if (!Tabelle.TryGetValue(lang, out d))
            {
                d = new Dictionary<string, string>();
                Tabelle[lang] = d;
            }
            return d;
        }
    }

    /// <summary>
    /// Values are set explicitly, so reordering members keeps each number. The page script itself
    /// matches cases by lowercase strings such as 'bereit', not by these numbers.
    /// </summary>
    internal enum GuardFall
    {
        Bereit = 0,
        DockerAus = 1,
        DiensteAus = 2,
        Startet = 3,
        Stoerung = 4,
        Unbekannt = 5,
        NichtEingerichtet = 6,
        /// <summary>Die Einrichtung ist nicht abgeschlossen. Das ist kein Startproblem,
        /// also gibt es hier auch keinen Startknopf.</summary>
        EinrichtungFehlt = 7
    }
}
