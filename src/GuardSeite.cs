/*
 * Produces a complete, self-contained status page as one HTML string. A fixed template carries an
 * embedded script, and two JSON objects are filled into it by literal placeholder replacement: the
 * translated text table and the current state. In the browser, the script picks a language, maps
 * the state's case string to one visual description and redraws every element from it. Outside
 * preview mode, it also polls the state endpoint every two seconds and redraws after each reply.
 * Button presses post an action to the same base address. A ready state forwards the browser to
 * the dashboard address carried in the state.
 */
using System;

namespace DrameZo
{
    /// <summary>
    /// Holds no state of its own, so pages built for different states never affect each other.
    /// Inside the page, the help section opens by itself at most once per case. The flag is reset
    /// when a poll brings a different case, or when failed polls switch to 'unbekannt'. Without
    /// this, the two-second redraw would reopen the section right after the user closed it.
    /// </summary>
    internal static class GuardSeite
    {
        /// <summary>
        /// The script chooses its language in this order: the value saved in localStorage under
        /// SCHLUESSEL, then the state's sprache field, then 'de'. Only the four codes in SPRACHEN
        /// are accepted, and storage errors are ignored. The lookup t() tries the chosen language,
        /// then German, then the empty string, so a missing key renders blank instead of throwing.
        /// bild() turns the case string into one description object; 'unbekannt' and any
        /// unrecognised string land in the default branch. The help section is hidden only where
        /// hilfe is exactly false, which happens in 'bereit' and 'startet'.
        /// </summary>
        private const string Vorlage =
@"<!doctype html>
<html lang='de'>
<head>
<meta charset='utf-8'>
<meta name='viewport' content='width=device-width, initial-scale=1'>
<meta name='color-scheme' content='light dark'>
<title>Tordenia</title>
<style>
:root{
  --f1:8px; --f2:13px; --f3:21px; --f4:34px; --f5:55px; --f6:89px;
  --schnitt:13px; --schnitt-klein:8px;
  --grund:#F8FAFC; --flaeche:#FFFFFF; --text:#0F172A; --leise:#475569;
  --linie:#E2E8F0; --akzent:#0B3B8C; --akzent-text:#FFFFFF;
  --gut:#059669; --info:#0284C7; --warn:#D97706; --fehler:#DC2626;
  --schatten:rgba(15,23,42,.18);
}
@media (prefers-color-scheme: dark){
  :root{
    --grund:#0B1220; --flaeche:#111827; --text:#F1F5F9; --leise:#94A3B8;
    --linie:#1F2937; --akzent:#60A5FA; --akzent-text:#0B1220;
    --gut:#34D399; --info:#38BDF8; --warn:#FBBF24; --fehler:#F87171;
    --schatten:rgba(0,0,0,.55);
  }
}
*{box-sizing:border-box;}
html,body{margin:0;padding:0;}
body{
  background:var(--grund); color:var(--text);
  font-family:'Segoe UI','Inter',Roboto,Helvetica,Arial,sans-serif;
  font-size:16px; line-height:1.55;
  min-height:100vh; display:flex; align-items:center; justify-content:center;
  padding:var(--f4);
}
.huelle{width:100%; max-width:610px;}
.karte{
  background:var(--flaeche);
  border-radius:0;
  clip-path:polygon(var(--schnitt) 0, calc(100% - var(--schnitt)) 0,
    100% var(--schnitt), 100% calc(100% - var(--schnitt)),
    calc(100% - var(--schnitt)) 100%, var(--schnitt) 100%,
    0 calc(100% - var(--schnitt)), 0 var(--schnitt));
  filter:drop-shadow(0 6px 21px var(--schatten));
  padding:var(--f5) var(--f4) var(--f4);
  position:relative;
}
.streifen{position:absolute; top:0; left:var(--f2); right:var(--f2); height:5px;
  background:var(--leise);}
.streifen.gut{background:var(--gut);} .streifen.info{background:var(--info);}
.streifen.warn{background:var(--warn);} .streifen.fehler{background:var(--fehler);}
.kopfzeile{display:flex; align-items:center; justify-content:space-between;
  gap:var(--f2); margin-bottom:var(--f4); flex-wrap:wrap;}
.marke{font-weight:700; letter-spacing:-.02em; font-size:1.05rem;}
.sprachen{display:flex; gap:var(--f1);}
.sprachen button{
  font:inherit; font-size:.75rem; text-transform:uppercase; letter-spacing:.05em;
  padding:5px var(--f1); border:1px solid var(--linie); background:transparent;
  color:var(--leise); cursor:pointer; border-radius:0;
  clip-path:polygon(5px 0,calc(100% - 5px) 0,100% 5px,100% calc(100% - 5px),
    calc(100% - 5px) 100%,5px 100%,0 calc(100% - 5px),0 5px);
}
.sprachen button[aria-pressed='true']{
  background:var(--akzent); border-color:var(--akzent); color:var(--akzent-text);}
h1{font-size:1.5rem; line-height:1.3; font-weight:700; letter-spacing:-.02em;
  margin:0 0 var(--f3);}
.beruhigung{margin:0 0 var(--f3); font-size:1.0625rem;}
.was{margin:0 0 var(--f3); color:var(--leise);}
.dauer{margin:var(--f2) 0 0; color:var(--leise); font-size:.875rem;}
.grund-titel{margin:0 0 var(--f1); color:var(--leise); font-size:.8125rem;
  text-transform:uppercase; letter-spacing:.06em;}
.grund{margin:0 0 var(--f3); padding:var(--f2) var(--f3); background:var(--linie);
  font-family:Consolas,'Courier New',monospace; font-size:.875rem;
  line-height:1.5; white-space:pre-wrap; word-break:break-word;}
.meldung{margin:var(--f3) 0 0; padding:var(--f2) var(--f3);
  background:rgba(2,132,199,.10); color:var(--text); font-size:.9375rem;
  clip-path:polygon(var(--schnitt-klein) 0,calc(100% - var(--schnitt-klein)) 0,
    100% var(--schnitt-klein),100% calc(100% - var(--schnitt-klein)),
    calc(100% - var(--schnitt-klein)) 100%,var(--schnitt-klein) 100%,
    0 calc(100% - var(--schnitt-klein)),0 var(--schnitt-klein));}
.balken{height:var(--f1); background:var(--linie); margin:0 0 var(--f2); overflow:hidden;}
.balken i{display:block; height:100%; background:var(--info); width:0;
  transition:width .6s ease;}
.fortschritt{margin:0 0 var(--f3); color:var(--leise); font-size:.875rem;
  font-variant-numeric:tabular-nums;}
.knopf{
  font:inherit; font-weight:600; cursor:pointer; border:none;
  padding:var(--f2) var(--f4); background:var(--akzent); color:var(--akzent-text);
  border-radius:0;
  clip-path:polygon(var(--schnitt-klein) 0,calc(100% - var(--schnitt-klein)) 0,
    100% var(--schnitt-klein),100% calc(100% - var(--schnitt-klein)),
    calc(100% - var(--schnitt-klein)) 100%,var(--schnitt-klein) 100%,
    0 calc(100% - var(--schnitt-klein)),0 var(--schnitt-klein));
}
.knopf:hover{filter:brightness(1.08);}
.knopf:disabled{opacity:.55; cursor:default;}
.knopf-leise{background:transparent; color:var(--akzent);
  box-shadow:inset 0 0 0 1px var(--linie); margin-top:var(--f2);}
.hilfe{margin-top:var(--f4); border-top:1px solid var(--linie); padding-top:var(--f3);}
.hilfe summary{cursor:pointer; font-weight:600; color:var(--leise);}
.hilfe p{color:var(--leise); font-size:.9375rem;}
.versteckt{display:none !important;}
@media (max-width:520px){
  body{padding:var(--f2);}
  .karte{padding:var(--f4) var(--f3) var(--f3);}
  h1{font-size:1.25rem;}
}
</style>
</head>
<body>
<main class='huelle'>
  <section class='karte'>
    <span class='streifen' id='streifen'></span>
    <div class='kopfzeile'>
      <span class='marke' id='marke'>Tordenia</span>
      <nav class='sprachen' id='sprachen'></nav>
    </div>
    <div role='status' aria-live='polite'>
      <h1 id='kopf'></h1>
      <p class='beruhigung' id='beruhigung'></p>
      <p class='was' id='was'></p>
      <p class='grund-titel versteckt' id='grundTitel'></p>
      <p class='grund versteckt' id='grund'></p>
      <div class='balken versteckt' id='balken'><i id='fuellung'></i></div>
      <p class='fortschritt versteckt' id='fortschritt'></p>
    </div>
    <button class='knopf versteckt' id='haupt' type='button'></button>
    <p class='dauer versteckt' id='dauer'></p>
    <p class='meldung versteckt' id='meldung'></p>
    <details class='hilfe' id='hilfe'>
      <summary id='hilfeTitel'></summary>
      <p id='hilfeText'></p>
      <button class='knopf knopf-leise' id='diagnose' type='button'></button>
    </details>
  </section>
</main>
<script>
(function(){
  var TEXTE = /*__TEXTE__*/null;
  var Z = /*__ZUSTAND__*/null;
  var SPRACHEN = ['de','en','fr','it'];
  var SCHLUESSEL = 'tordenia_startseite_sprache';

  var sprache = null;
  try { sprache = localStorage.getItem(SCHLUESSEL); } catch(e) {}
  if (SPRACHEN.indexOf(sprache) < 0) {
    sprache = SPRACHEN.indexOf(Z.sprache) >= 0 ? Z.sprache : 'de';
  }
  var meldungsSchluessel = null;
  var fehlversuche = 0;
  var hilfeAngeboten = false;

  function t(k){
    var m = TEXTE[sprache] || TEXTE.de || {};
    if (m[k]) return m[k];
    var d = TEXTE.de || {};
    return d[k] || '';
  }
  function e(id){ return document.getElementById(id); }
  function zeigen(el, ja){
    if (ja) el.classList.remove('versteckt'); else el.classList.add('versteckt');
  }

  function sprachenBauen(){
    var nav = e('sprachen');
    nav.innerHTML = '';
    for (var i = 0; i < SPRACHEN.length; i++) {
      (function(code){
        var b = document.createElement('button');
        b.type = 'button';
        b.textContent = code;
        b.setAttribute('lang', code);
        b.addEventListener('click', function(){
          sprache = code;
          try { localStorage.setItem(SCHLUESSEL, code); } catch(err) {}
          zeichnen();
        });
        nav.appendChild(b);
      })(SPRACHEN[i]);
    }
  }

  // Ein Fall, eine Antwort. Nichts wird aufgefuellt: wo der Zustand
  // unbekannt ist, steht das auch dort.
  function bild(){
    switch (Z.fall) {
      case 'bereit':
        // Es lief nichts schief, also gibt es auch nichts, das nicht
        // geholfen haben koennte: der Hilfe-Bereich bleibt hier weg.
        return { ton:'gut', kopf:'bereit_kopf', beruhigung:null, was:'bereit_was',
                 knopf:'knopf_oeffnen', aktion:'oeffnen', dauer:false, balken:false,
                 hilfe:false };
      case 'docker_aus':
        return { ton:'warn', kopf:'docker_aus_kopf', beruhigung:'beruhigung_daten',
                 was:'docker_aus_was', knopf:'knopf_starten', aktion:'start',
                 dauer:true, balken:false };
      case 'dienste_aus':
        return { ton:'warn', kopf:'dienste_aus_kopf', beruhigung:'beruhigung_daten',
                 was:'dienste_aus_was', knopf:'knopf_starten', aktion:'start',
                 dauer:true, balken:false };
      case 'startet':
        return { ton:'info', kopf:'startet_kopf', beruhigung:'beruhigung_start',
                 was:'startet_was', knopf:null, aktion:null, dauer:true, balken:true,
                 hilfe:false };
      case 'stoerung':
        return { ton:'fehler', kopf:'stoerung_kopf', beruhigung:'beruhigung_daten',
                 was:'stoerung_was', knopf:'knopf_nochmals', aktion:'start',
                 dauer:false, balken:false, hilfeOffen:true };
      case 'nicht_eingerichtet':
        return { ton:'fehler', kopf:'fehlt_kopf', beruhigung:'beruhigung_daten',
                 was:'fehlt_was', knopf:null, aktion:null, dauer:false,
                 balken:false, hilfeOffen:true };
      case 'einrichtung_fehlt':
        // KEIN Startknopf. Was nie eingerichtet wurde, laesst sich nicht
        // starten, und ein Knopf, der nichts bewirkt, schickt den Kunden
        // im Kreis. Stattdessen der Satz, was zu tun ist, und die Diagnose.
        return { ton:'fehler', kopf:'einrichtung_kopf',
                 beruhigung:'beruhigung_einrichtung', was:'einrichtung_was',
                 knopf:null, aktion:null, dauer:false, balken:false,
                 hilfeOffen:true, grund:true };
      default:
        // Eigene Beruhigung: die allgemeine nennt eine Ursache, und eine
        // Ursache haben wir hier gerade nicht.
        return { ton:'warn', kopf:'unbekannt_kopf', beruhigung:'beruhigung_unbekannt',
                 was:'unbekannt_was', knopf:'knopf_pruefen', aktion:'erneut',
                 dauer:false, balken:false, hilfeOffen:true };
    }
  }

  function zeichnen(){
    var b = bild();
    document.documentElement.setAttribute('lang', sprache);
    document.title = t('titel_seite');
    e('marke').textContent = t('marke');
    e('sprachen').setAttribute('aria-label', t('sprache_label'));
    var knoepfe = e('sprachen').getElementsByTagName('button');
    for (var i = 0; i < knoepfe.length; i++) {
      knoepfe[i].setAttribute('aria-pressed',
        knoepfe[i].textContent === sprache ? 'true' : 'false');
    }

    e('streifen').className = 'streifen ' + b.ton;
    e('kopf').textContent = t(b.kopf);
    var ber = e('beruhigung');
    ber.textContent = b.beruhigung ? t(b.beruhigung) : '';
    zeigen(ber, !!b.beruhigung);
    e('was').textContent = t(b.was);

    // Der gemeldete Grund. Wird woertlich gezeigt, wie er aus der
    // Einrichtung kommt, und nur dann, wenn wirklich einer da ist. Ein
    // Platzhalter waere hier eine Behauptung.
    var grundText = (b.grund && Z.einrichtungGrund) ? String(Z.einrichtungGrund) : '';
    e('grundTitel').textContent = grundText ? t('einrichtung_grund_label') : '';
    e('grund').textContent = grundText;
    zeigen(e('grundTitel'), !!grundText);
    zeigen(e('grund'), !!grundText);

    zeigen(e('balken'), !!b.balken);
    zeigen(e('fortschritt'), !!b.balken);
    if (b.balken) {
      var a = Z.bereit || 0, g = Z.gesamt || 5;
      e('fuellung').style.width = Math.round((a / g) * 100) + '%';
      e('fortschritt').textContent = t('fortschritt')
        .replace('{a}', String(a)).replace('{b}', String(g));
    }

    var haupt = e('haupt');
    zeigen(haupt, !!b.knopf);
    if (b.knopf) {
      haupt.textContent = t(b.knopf);
      haupt.disabled = !!Z.startLaeuft;
      haupt.onclick = function(){ ausloesen(b.aktion); };
    }

    var dauer = e('dauer');
    zeigen(dauer, !!b.dauer);
    if (b.dauer) dauer.textContent = t('dauer_hinweis');

    var meldung = e('meldung');
    zeigen(meldung, !!meldungsSchluessel);
    if (meldungsSchluessel) meldung.textContent = t(meldungsSchluessel);

    e('hilfeTitel').textContent = t('hilft_nicht_titel');
    e('hilfeText').textContent = t('hilft_nicht_text');
    e('diagnose').textContent = t('knopf_diagnose');
    zeigen(e('diagnose'), Z.diagnoseMoeglich !== false);
    e('diagnose').onclick = function(){ ausloesen('diagnose'); };
    zeigen(e('hilfe'), b.hilfe !== false);
    // Der Bereich wird EINMAL je Zustand aufgeklappt angeboten. Vorher stand
    // hier ein setAttribute bei jedem Neuzeichnen: die Seite zeichnet alle
    // zwei Sekunden neu, also sprang der Bereich einem Kunden, der ihn
    // zuklappt, nach spaetestens zwei Sekunden wieder auf. Wer zuklappt,
    // hat es gelesen.
    if (b.hilfeOffen && !hilfeAngeboten) {
      e('hilfe').setAttribute('open', 'open');
      hilfeAngeboten = true;
    }
  }

  function ausloesen(art){
    if (art === 'oeffnen') { weiter(true); return; }
    meldungsSchluessel = (art === 'diagnose') ? 'laeuft_diagnose' : 'laeuft_start';
    if (art === 'start') { Z.startLaeuft = true; }
    zeichnen();
    fetch(Z.wacheBasis + '/aktion/' + art, { method:'POST', mode:'cors' })
      .then(function(r){ return r.json(); })
      .then(function(a){
        if (!a || a.ok !== true) { meldungsSchluessel = 'start_fehlgeschlagen'; zeichnen(); }
      })
      .catch(function(){ meldungsSchluessel = 'keine_verbindung'; zeichnen(); });
  }

  function weiter(sofort){
    if (Z.fall !== 'bereit') return;
    var ziel = Z.dashboard;
    try {
      var zielOrigin = new URL(ziel, location.href).origin;
      if (location.origin === zielOrigin) {
        // Wir stehen auf dem Dashboard-Port und der Stapel hat ihn zurueck.
        // Neu laden uebergibt an die richtige Oberflaeche, hoechstens einmal
        // je Viertelminute, damit daraus keine Schleife wird.
        var letzte = 0;
        try { letzte = Number(sessionStorage.getItem('tordenia_start_neuladen') || 0); } catch(err) {}
        if (Date.now() - letzte > 15000) {
          try { sessionStorage.setItem('tordenia_start_neuladen', String(Date.now())); } catch(err) {}
          location.reload();
        }
        return;
      }
    } catch(err) {}
    if (sofort) { location.href = ziel; } else { location.replace(ziel); }
  }

  function abfragen(){
    fetch(Z.wacheBasis + '/zustand', { cache:'no-store', mode:'cors' })
      .then(function(r){ return r.json(); })
      .then(function(neu){
        fehlversuche = 0;
        if (meldungsSchluessel === 'keine_verbindung') meldungsSchluessel = null;
        var vorher = Z.fall;
        var basis = Z.wacheBasis;
        Z = neu; Z.wacheBasis = basis;
        // Neuer Zustand, neues Angebot: bei einem Wechsel darf der
        // Hilfe-Bereich wieder einmal von selbst aufgehen.
        if (Z.fall !== vorher) hilfeAngeboten = false;
        if (Z.fall !== 'startet' && meldungsSchluessel === 'laeuft_start' && !Z.startLaeuft) {
          meldungsSchluessel = null;
        }
        zeichnen();
        if (Z.fall === 'bereit') setTimeout(function(){ weiter(false); }, 600);
      })
      .catch(function(){
        fehlversuche++;
        // Erst nach drei Fehlversuchen etwas behaupten. Ein einzelner
        // verlorener Abruf ist kein Zustand.
        if (fehlversuche >= 3) {
          // Auch das hier ist ein Zustandswechsel, also darf die Hilfe
          // wieder einmal von selbst aufgehen. Genau in diesem Fall
          // braucht der Kunde sie am ehesten: die Verbindung ist weg, und
          // wer sie vorhin zugeklappt hat, saehe sie sonst nie wieder.
          if (Z.fall !== 'unbekannt') hilfeAngeboten = false;
          Z.fall = 'unbekannt';
          meldungsSchluessel = 'keine_verbindung';
          zeichnen();
        }
      });
  }

  sprachenBauen();
  zeichnen();
  // In der Vorschau wird weder abgefragt noch weitergeleitet: sie zeigt
  // genau den einen Fall, den sie zeigen soll.
  if (Z.vorschau !== true) {
    if (Z.fall === 'bereit') setTimeout(function(){ weiter(false); }, 600);
    setInterval(abfragen, 2000);
  }
})();
</script>
</body>
</html>";

        /// <summary>
        /// The argument is inserted verbatim as script source, so it must be the text of a JSON
        /// object. The page reads fall, sprache, wacheBasis, dashboard, bereit, gesamt,
        /// startLaeuft, einrichtungGrund, diagnoseMoeglich and vorschau from it. A vorschau of
        /// exactly true draws the page once, with no polling and no forwarding, so it shows only
        /// the given case.
        /// </summary>
        public static string Bauen(string zustandJson)
        {
            // Replace returns new strings, so the constant template stays unchanged and every call
            // starts with both placeholders intact.
            string d = Vorlage;
            // Texts go in first. Each placeholder is a script comment followed by null, so the
            // unfilled template is still valid script that assigns null. The replacement swaps the
            // whole token for the serialized table, which the page indexes as
            // TEXTE[language][key]. AlsJson reuses its cached text, so this step does not
            // serialize again after the first page.
            d = d.Replace("/*__TEXTE__*/null", GuardTexte.AlsJson());
            // During 'startet', the bar width is round(bereit / gesamt * 100) percent; bereit
            // falls back to 0 and gesamt to 5 when missing or zero. For example, bereit 3 with no
            // gesamt gives 60% and the German line '3 von 5 Diensten bereit'. Each poll replaces
            // the whole state object but copies the previous wacheBasis across, so the base
            // address from this first state stays in force. Three consecutive failed polls switch
            // the case to 'unbekannt' and show the connection message; one success resets the
            // count.
            d = d.Replace("/*__ZUSTAND__*/null", zustandJson);
            // A 'bereit' state forwards 600 ms after drawing, using location.replace; the open
            // button uses location.href instead. If the dashboard address has the page's own
            // origin, the script reloads rather than navigating, at most once per 15000 ms as
            // recorded in sessionStorage. A reload at time 100000 blocks the next one until after
            // 115000. Actions are posted to wacheBasis plus '/aktion/' plus the action name. A
            // 'start' disables the main button through startLaeuft until a successful poll
            // replaces the state.
            return d;
        }
    }
}
