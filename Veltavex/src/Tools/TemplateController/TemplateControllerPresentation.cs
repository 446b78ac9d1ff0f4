/*
 * Adds a client-side review layer to an already rendered name-audit page. Enhance puts three
 * things into the page. It inserts a filter and selection toolbar before the audit table. It adds
 * a light and dark stylesheet before the closing head tag. It adds the Script text before the
 * closing body tag, after filling its placeholders with JSON made by SafeJson. In the browser the
 * script filters and pages the audit rows, tracks checked rows, and posts actions to the host over
 * the WebView2 message channel. The host replies through a global callback that re-enables the
 * action buttons. Each posted action carries the current filters, page and scroll offset, and the
 * next render receives them back as uiState to restore the view.
 */
namespace Veltavex.Tools.TemplateController
{
    /// <summary>
    /// Holds only the constant script text and pure string-building methods, so calls share no
    /// mutable state. The page it produces expects the host to expose window.chrome.webview, and
    /// optionally __prmCollectNativeDeckPayload, __veltavexRegisterCommandBar,
    /// __veltavexUpdateCommandBar and __veltavexSetCommandSync. Each of these is checked before
    /// use. When the command bar registrar is absent, the bar config is parked on
    /// window.__prmPendingCmdBarConfig instead. Host replies must call window.__ncResult, whose
    /// name is sent as the callback of every posted message.
    /// </summary>
    public static class TemplateControllerPresentation
    {
        /// <summary>
        /// Valid JavaScript only after Enhance replaces its four double-underscore tokens. ncRun
        /// and every other window.nc function that posts to the host return early while pending is
        /// true, until __ncResult clears it. ncFilter hides rows that fail the search text, the
        /// section or the compliance mode, then shows only the first currentPage*150 matches: with
        /// 400 matches page 1 shows 150, each Show Next adds 150, and page 3 shows all 400. Rule
        /// inputs rerun validate_all 850 ms after the last edit unless live audit is switched off.
        /// rename_selected refuses when no checked row changes its name, or a changed target is
        /// blank or has a forbidden character.
        /// </summary>
        public const string Script = """
(function(){
var options=__NC_OPTIONS__,pending=false,forbiddenRe=/[\\:{}\[\]|;<>?`~]/,lang=__NC_LANG__||'tr',isEn=lang==='en',uiState=__NC_UI_STATE__||{};
var pageSize=150,currentPage=Math.max(1,Number(uiState.page||1)||1),liveTimer=null;
function T(tr,en){return isEn?en:tr;}
function all(selector){return typeof document.querySelectorAll==='function'?Array.prototype.slice.call(document.querySelectorAll(selector)):[];}
function byId(id){return typeof document.getElementById==='function'?document.getElementById(id):null;}
function status(text,error,warn){var target=byId('ncStatus');if(target){target.textContent=text||'';if(typeof target.setAttribute==='function'){target.setAttribute('data-err',error?'1':'0');target.setAttribute('data-warn',!error&&warn?'1':'0');}}}
function rows(){return all('#ncAuditTable tbody tr');}
function fold(text){return String(text||'').toLocaleLowerCase('tr').replace(/ı/g,'i');}
function selected(){return rows().filter(function(row){var checkbox=row.querySelector('.nc-chk');return checkbox&&checkbox.checked;}).map(function(row){var check=row.querySelector('.nc-chk'),target=row.querySelector('.nc-target-input');return {element_id:String(check.getAttribute('data-element-id')),current_name:target&&typeof target.getAttribute==='function'?String(target.getAttribute('data-current-name')||''):'',new_name:target?String(target.value):''};});}
function isRowFixable(row){var v=typeof row.getAttribute==='function'?row.getAttribute('data-valid'):'';if(v==='1')return false;var target=row.querySelector('.nc-target-input');if(target&&typeof target.getAttribute==='function'){var cur=String(target.getAttribute('data-current-name')||'');var val=String(target.value||'').trim();if(cur&&val)return val!==cur.trim();}return typeof row.getAttribute==='function'&&row.getAttribute('data-fixable')==='1';}
function activeTabName(){var active=all('.nc-tab-btn').filter(function(b){return b.classList&&b.classList.contains('is-active');})[0];return active&&typeof active.getAttribute==='function'?String(active.getAttribute('data-nc-tab')||'audit'):String(uiState.active_tab||'audit');}
function captureUiState(){
 var query=byId('ncSearch'),section=byId('ncSection'),comp=byId('ncCompliance'),inv=byId('ncInvalidOnly'),csvQ=byId('ncCsvSearch');
 return {
  active_tab:activeTabName(),
  search_query:query?String(query.value||''):'',
  section_filter:section?String(section.value||''):'',
  compliance_filter:comp?String(comp.value||''):'',
  invalid_only:!!(inv&&inv.checked),
  csv_search:csvQ?String(csvQ.value||''):'',
  page:currentPage,
  scroll_y:typeof window.scrollY==='number'?Math.round(window.scrollY):0
 };
}
var ncCmdBarCfg={
 primary:{label:T('Seçili Hedef İsimleri Uygula (0)','Apply Selected Names (0)'),disabled:true,onClick:function(){window.ncRun('rename_selected');}},
 secondary:[
  {id:'ncBarDryRun',label:T('Dry-Run Önizle','Dry-Run Preview'),onClick:function(){window.ncRunDryRun('fix_all');}},
  {id:'ncBarRefresh',label:T('Yeniden Denetle','Re-Audit'),onClick:function(){window.ncRun('validate_all');}},
  {id:'ncBarSelectModel',label:T('Modelde Seç','Select in Model'),onClick:function(){window.ncRun('select_instances');}}
 ]
};
function syncCmdBar(){var selCount=selected().length;ncCmdBarCfg.primary.label=T('Seçili Hedef İsimleri Uygula (','Apply Selected Names (')+selCount+')';ncCmdBarCfg.primary.disabled=selCount===0;if(typeof window.__veltavexUpdateCommandBar==='function'){window.__veltavexUpdateCommandBar({primaryLabel:ncCmdBarCfg.primary.label,primaryDisabled:ncCmdBarCfg.primary.disabled});}}
function count(totalMatched){
 var target=byId('ncSelectedCount');
 var visCount=typeof totalMatched==='number'?totalMatched:rows().filter(function(row){return row.style.display!=='none';}).length;
 if(target)target.textContent=selected().length+(isEn?' selected / ':' seçili / ')+visCount+(isEn?' visible':' görünür');
 syncCmdBar();
}
function inspectTargetInput(input,announce){if(!input)return;var val=String(input.value||''),bad=forbiddenRe.test(val),sp=!bad&&/\s/.test(val.trim());if(typeof input.setAttribute==='function'){input.setAttribute('data-invalid-char',bad?'1':'0');input.setAttribute('data-space-warn',sp?'1':'0');}if(announce){if(bad)status(T('Hedef isim Revit tarafından yasaklanan karakter içeriyor (\\ : { } [ ] | ; < > ? ` ~).','Target name contains Revit-forbidden characters (\\ : { } [ ] | ; < > ? ` ~).'),true,false);else if(sp)status(T('Uyarı: Hedef isim boşluk karakteri içeriyor (ISO 19650 "_" veya "-" önerir; uyarı ile uygulanabilir).','Warning: Target name contains spaces (ISO 19650 recommends "_" or "-").'),false,true);}}
function syncSectionPills(secVal){
 all('[data-nc-sec-pill]').forEach(function(pill){
  if(!pill.classList)return;
  var p=String(pill.getAttribute('data-nc-sec-pill')||'');
  if(p===secVal)pill.classList.add('is-active');else pill.classList.remove('is-active');
 });
}
function updatePager(matchedCount){
 var pager=byId('ncPager');if(!pager)return;
 if(matchedCount<=pageSize){pager.style.display='none';return;}
 var shown=Math.min(matchedCount,currentPage*pageSize);
 pager.style.display='flex';
 if(typeof document.createElement==='function'){
  pager.innerHTML='';
  var info=document.createElement('span');
  info.textContent=T('Gösterilen satır: ','Showing rows: ')+shown+' / '+matchedCount;
  pager.appendChild(info);
  if(shown<matchedCount){
   var btn=document.createElement('button');btn.type='button';btn.className='prm-btn';
   btn.textContent=T('Sonraki '+pageSize+' Satırı Göster','Show Next '+pageSize+' Rows');
   btn.onclick=function(){window.ncShowMoreRows();};
   pager.appendChild(btn);
  }
 }
}
window.ncShowMoreRows=function(){currentPage++;window.ncFilter();};
window.ncSwitchTab=function(tabId){
 var targetTab=String(tabId||'audit');
 uiState.active_tab=targetTab;
 all('.nc-tab-btn').forEach(function(b){if(!b.classList)return;if(b.getAttribute('data-nc-tab')===targetTab)b.classList.add('is-active');else b.classList.remove('is-active');});
 all('.nc-tab-pane').forEach(function(p){if(!p.style)return;p.style.display=(p.getAttribute('data-nc-pane')===targetTab)?'':'none';});
};
window.ncPickSection=function(secVal){var secEl=byId('ncSection');if(secEl)secEl.value=secVal||'';currentPage=1;window.ncFilter();};
window.ncToggleReportsMenu=function(){var m=byId('ncExportMenu');if(m&&m.classList)m.classList.toggle('is-open');};
window.ncOnComplianceChange=function(){var comp=byId('ncCompliance'),inv=byId('ncInvalidOnly');if(inv&&comp)inv.checked=(comp.value==='invalid');currentPage=1;window.ncFilter();};
window.ncOnInvalidToggle=function(){var comp=byId('ncCompliance'),inv=byId('ncInvalidOnly');if(comp&&inv)comp.value=inv.checked?'invalid':'';currentPage=1;window.ncFilter();};
window.ncFilter=function(){
 var query=byId('ncSearch'),section=byId('ncSection'),invalid=byId('ncInvalidOnly'),comp=byId('ncCompliance');
 var q=fold(query&&query.value).trim(),s=section?String(section.value||''):'';
 var mode=comp&&comp.value?String(comp.value):(invalid&&invalid.checked?'invalid':'');
 syncSectionPills(s);
 var allRows=rows(),matched=[];
 allRows.forEach(function(row){
  var k=typeof row.getAttribute==='function'?String(row.getAttribute('data-kind')||''):'';
  var secAttr=typeof row.getAttribute==='function'?String(row.getAttribute('data-section')||''):'';
  var secOk=!s||(s==='kind:SystemType'?(k==='WallType'||k==='FloorType'||k==='RoofType'||k==='CeilingType'):(s.indexOf('kind:')===0?k===s.slice(5):secAttr===s));
  var v=row.getAttribute('data-valid'),sw=row.getAttribute('data-space-warn');
  var compOk=true;
  if(mode==='invalid')compOk=(v==='0');
  else if(mode==='compliant')compOk=(v==='1');
  else if(mode==='space_warn')compOk=(sw==='1');
  else if(mode==='fixable')compOk=isRowFixable(row);
  else if(mode==='no_proposal')compOk=(v==='0'&&!isRowFixable(row));
  if((!q||fold(row.textContent).indexOf(q)>=0)&&secOk&&compOk)matched.push(row);else row.style.display='none';
 });
 var limit=matched.length>pageSize?(currentPage*pageSize):matched.length;
 matched.forEach(function(row,idx){row.style.display=(idx<limit)?'':'none';});
 updatePager(matched.length);
 count(Math.min(matched.length,limit));
};
window.ncFilterCsv=function(value){var q=fold(value).trim();all('#ncCsvTable tbody tr').forEach(function(row){row.style.display=!q||fold(row.textContent).indexOf(q)>=0?'':'none';});};
window.ncSelectVisible=function(value){rows().forEach(function(row){if(row.style.display!=='none'){var check=row.querySelector('.nc-chk');if(check)check.checked=!!value;}});count();};
window.ncSelectFixable=function(){var comp=byId('ncCompliance'),inv=byId('ncInvalidOnly');if(inv)inv.checked=false;if(comp)comp.value='fixable';currentPage=1;window.ncFilter();var matched=0;rows().forEach(function(row){var check=row.querySelector('.nc-chk');if(!check)return;if(row.style.display==='none'){check.checked=false;return;}var ok=isRowFixable(row);check.checked=ok;if(ok)matched++;});count();status(matched+(isEn?' fixable item(s) selected.':' değişime uygun (onarılabilir) öğe seçildi.'),false,matched===0);};
window.ncSelectByCompliance=function(selectCompliant){var want=selectCompliant?'1':'0',comp=byId('ncCompliance'),inv=byId('ncInvalidOnly');var hides=(selectCompliant&&((inv&&inv.checked)||(comp&&comp.value==='invalid')))||(!selectCompliant&&comp&&comp.value==='compliant');if(hides){if(inv)inv.checked=!selectCompliant;if(comp)comp.value=selectCompliant?'compliant':'invalid';currentPage=1;window.ncFilter();}var matched=0;rows().forEach(function(row){var check=row.querySelector('.nc-chk');if(!check)return;if(row.style.display==='none'){check.checked=false;return;}var ok=row.getAttribute('data-valid')===want;check.checked=ok;if(ok)matched++;});count();status(matched+(selectCompliant?(isEn?' template-compliant item(s) selected.':' şablona uygun öğe seçildi.'):(isEn?' non-compliant item(s) selected.':' şablona uymayan öğe seçildi.')),false,false);};
window.__ncResult=function(result){pending=false;all('[data-prm-action]').forEach(function(button){button.disabled=false;});if(result){var pv=byId('prmNcCsvPreviewBox');if(pv&&result.preview_html)pv.innerHTML=result.preview_html;var cp=byId('prmNcCsvPath');if(cp&&result.csv_path)cp.value=result.csv_path;var ep=byId('prmNcExportPath');if(ep&&result.export_path)ep.value=result.export_path;status(result.message||result.status_message_tr||result.error||'',result.ok===false,!!result.has_warning);}};
function postStudio(subAction,payload){
 payload=payload||{};
 payload.ui_state=captureUiState();
 pending=true;all('[data-prm-action]').forEach(function(button){button.disabled=true;});
 window.chrome.webview.postMessage(JSON.stringify({action:'studio_action',sub_action:subAction,payload:payload,callback:'__ncResult'}));
}
window.ncRunDryRun=function(scope){if(pending)return;if(!window.chrome||!window.chrome.webview){status(T('Bu işlem Revit WebView2 penceresi gerektirir.','Requires Revit WebView2 window.'),true,false);return;}var payload=window.__prmCollectNativeDeckPayload?window.__prmCollectNativeDeckPayload():{};payload.items=selected();payload.dryrun_scope=String(scope||'fix_all');if(payload.dryrun_scope==='selected'&&!payload.items.length){status(T('En az bir denetim satırı seçin.','Select at least one audit row.'),true,false);return;}status(T('Dry-Run simülasyonu hazırlanıyor...','Running Dry-Run simulation...'),false,false);postStudio('dryrun_rename',payload);};
window.ncRollback=function(batchId){if(pending)return;if(!window.chrome||!window.chrome.webview)return;var payload=window.__prmCollectNativeDeckPayload?window.__prmCollectNativeDeckPayload():{};payload.batch_id=String(batchId||'');status(T('Önceki isimler geri yükleniyor...','Rolling back previous names...'),false,false);postStudio('rollback_last',payload);};
window.ncExportRollback=function(batchId){if(pending)return;if(!window.chrome||!window.chrome.webview)return;var payload=window.__prmCollectNativeDeckPayload?window.__prmCollectNativeDeckPayload():{};payload.batch_id=String(batchId||'');postStudio('export_rollback_csv',payload);};
window.ncOpenView=function(elementId){if(pending)return;if(!window.chrome||!window.chrome.webview)return;var payload=window.__prmCollectNativeDeckPayload?window.__prmCollectNativeDeckPayload():{};payload.element_id=String(elementId||'');postStudio('open_view',payload);};
window.ncSelectSingle=function(elementId){if(pending)return;if(!window.chrome||!window.chrome.webview)return;var payload=window.__prmCollectNativeDeckPayload?window.__prmCollectNativeDeckPayload():{};payload.items=[{element_id:String(elementId||'')}];postStudio('select_instances',payload);};
window.ncRun=function(action){if(pending)return;if(action==='dryrun_rename'){window.ncRunDryRun('fix_all');return;}var m=byId('ncExportMenu');if(m&&m.classList)m.classList.remove('is-open');var payload=window.__prmCollectNativeDeckPayload?window.__prmCollectNativeDeckPayload():{};payload.items=selected();if((action==='rename_selected'||action==='select_instances')&&!payload.items.length){status(T('En az bir denetim satırı seçin.','Select at least one audit row.'),true,false);return;}
 var changed=[];
 if(action==='rename_selected'){
  changed=payload.items.filter(function(row){return !row.current_name||row.new_name.trim()!==row.current_name.trim();});
  if(!changed.length){status(T('Seçili satırlarda mevcut isimden farklı yeni hedef isim yok. Öneri üretilmeyen satırlar için hedef adı elle düzenleyin.','No selected rows differ from current names. Manually edit target names first.'),false,true);return;}
  if(changed.some(function(row){return !row.new_name.trim();})){status(T('Hedef isim boş olamaz.','Target name cannot be empty.'),true,false);return;}
  if(changed.some(function(row){return forbiddenRe.test(row.new_name);})){status(T('Hedef isim Revit tarafından yasaklanan karakter içeriyor (\\ : { } [ ] | ; < > ? ` ~).','Target name contains Revit-forbidden characters (\\ : { } [ ] | ; < > ? ` ~).'),true,false);return;}
 }
 if(!window.chrome||!window.chrome.webview){status(T('Bu işlem Revit WebView2 penceresi gerektirir.','Requires Revit WebView2 window.'),true,false);return;}
 var hasSpaceWarn=action==='rename_selected'&&changed.some(function(row){return /\s/.test(row.new_name.trim());});
 status(hasSpaceWarn?T('Boşluk içeren hedef isimler ISO 19650 uyarısı ile uygulanıyor...','Applying spaced names with ISO 19650 warning...'):T('İşlem yürütülüyor...','Executing naming action...'),false,hasSpaceWarn);
 postStudio(action,payload);
};
var deckHostSlot=byId('ncRulesDeckSlot'),deckContainer=byId('prmToolSpecificStudioDeck');
if(deckHostSlot&&deckContainer&&typeof deckHostSlot.appendChild==='function'&&deckContainer.parentNode!==deckHostSlot){deckHostSlot.appendChild(deckContainer);}
all('[data-prm-action]').forEach(function(button){button.addEventListener('click',function(){window.ncRun(button.getAttribute('data-prm-action'));});});
all('[data-prm-key]').forEach(function(input){
 var key=input.getAttribute('data-prm-key');
 if(Object.prototype.hasOwnProperty.call(options,key)){
  var value=options[key];
  if(input.type==='checkbox')input.checked=value===true||String(value)==='1'||String(value).toLowerCase()==='true';
  else input.value=value==null?'':String(value);
 }
 if(key!=='export_path'&&key!=='csv_path'&&key!=='live_audit'&&key!=='code_col'&&key!=='desc_col'&&key!=='category_col'&&typeof input.addEventListener==='function'){
  var evName=(input.type==='checkbox'||String(input.tagName).toLowerCase()==='select')?'change':'input';
  input.addEventListener(evName,function(){
   var liveEl=byId('prmNcLiveAudit');
   var liveOn=!liveEl||!!liveEl.checked;
   if(!liveOn||!window.chrome||!window.chrome.webview)return;
   if(typeof window.__veltavexSetCommandSync==='function')window.__veltavexSetCommandSync(T('Kurallar güncelleniyor...','Rules updating...'),'pending');
   if(typeof clearTimeout==='function'&&liveTimer)clearTimeout(liveTimer);
   if(typeof setTimeout==='function'){liveTimer=setTimeout(function(){if(!pending)window.ncRun('validate_all');},850);}
  });
 }
});
all('.nc-chk').forEach(function(input){input.addEventListener('change',count);});
all('.nc-target-input').forEach(function(input){inspectTargetInput(input,false);if(typeof input.addEventListener==='function')input.addEventListener('input',function(){inspectTargetInput(input,true);});});
var fi=byId('prmNcFileInput');if(fi){fi.addEventListener('change',function(){var f=fi.files&&fi.files[0];if(!f)return;if(!window.chrome||!window.chrome.webview){status(T('Bu işlem Revit WebView2 penceresi gerektirir.','Requires Revit WebView2 window.'),true,false);return;}var rd=new FileReader();rd.onload=function(){var payload=window.__prmCollectNativeDeckPayload?window.__prmCollectNativeDeckPayload():{};payload.file_name=f.name||'reference.csv';payload.csv_content=typeof rd.result==='string'?rd.result:'';status(T('Referans sözlük yükleniyor...','Loading reference dictionary...'),false,false);postStudio('browse_csv',payload);};rd.readAsText(f);fi.value='';});}
if(typeof document.addEventListener==='function'){document.addEventListener('click',function(ev){var menu=byId('ncExportMenu'),btn=byId('ncExportMenuBtn');if(menu&&menu.classList&&menu.classList.contains('is-open')){var t=ev&&ev.target;if(t&&t!==btn&&typeof menu.contains==='function'&&!menu.contains(t)&&(!btn||!btn.contains(t)))menu.classList.remove('is-open');}});}
if(uiState.search_query){var qEl=byId('ncSearch');if(qEl)qEl.value=String(uiState.search_query);}
if(uiState.section_filter){var sEl=byId('ncSection');if(sEl)sEl.value=String(uiState.section_filter);}
if(uiState.compliance_filter){var cEl=byId('ncCompliance');if(cEl)cEl.value=String(uiState.compliance_filter);}
if(typeof uiState.invalid_only==='boolean'){var iEl=byId('ncInvalidOnly');if(iEl)iEl.checked=uiState.invalid_only;}
if(uiState.csv_search){var csvEl=byId('ncCsvSearch');if(csvEl){csvEl.value=String(uiState.csv_search);window.ncFilterCsv(csvEl.value);}}
if(uiState.active_tab&&all('.nc-tab-btn').length>0){window.ncSwitchTab(String(uiState.active_tab));}
status(__NC_STATUS__);window.ncFilter();
if(typeof window.scrollTo==='function'&&Number(uiState.scroll_y||0)>0){try{window.scrollTo(0,Number(uiState.scroll_y));}catch(_e){}}
if(typeof window.__veltavexRegisterCommandBar==='function'){window.__veltavexRegisterCommandBar(ncCmdBarCfg);}else{window.__prmPendingCmdBarConfig=ncCmdBarCfg;}
})();
""";

        /// <summary>
        /// Returns html with the toolbar, stylesheet and filled script added; html must not be
        /// null, because IndexOf is called on it directly. lang is trimmed and compared
        /// case-insensitively, so ' EN ' selects English, while anything else, including null,
        /// gives Turkish. That choice applies both to the labels built here and to the language
        /// handed to the script. options is serialized whole, and the script copies each value
        /// whose key matches an input's data-prm-key into that input; for checkboxes, true, '1' or
        /// 'true' count as checked. A null uiState becomes an empty object, so the script starts on
        /// page 1 with default filters.
        /// </summary>
        public static string Enhance(string html, System.Collections.Generic.IDictionary<string, object> options, string status, string lang = "tr", System.Collections.Generic.IDictionary<string, object>? uiState = null)
        {
            // Every localized label passes through TemplateControllerRules.EscapeHtml before
            // concatenation. The tags, ids and inline handler attributes around the labels are
            // literal markup and are not escaped. Being a static local function, it is reachable
            // only inside Enhance.
            static string E(string text) => TemplateControllerRules.EscapeHtml(text);
            // A null lang is read as empty and so yields Turkish instead of throwing; only en,
            // after trimming and in any letter case, switches to English. The same flag decides
            // the toolbar labels here and, through the normalized language token, the script's
            // isEn. Server-built and script-built text therefore always share one language.
            bool isEn = string.Equals((lang ?? string.Empty).Trim(), "en", System.StringComparison.OrdinalIgnoreCase);
            // Static local function, so it cannot capture isEn, and every call passes the flag as
            // its third argument. The script has its own two-argument T with the same
            // Turkish-first argument order, which reads the language from the injected token.
            static string T(string tr, string en, bool english) => english ? en : tr;
            // The toolbar's ids ncSearch, ncSection, ncCompliance, ncInvalidOnly, ncSelectedCount
            // and ncStatus are the ones the script looks up. Its inline handlers call global
            // functions the script defines, so renaming either side silently disconnects a
            // control. Section values starting with kind: are compared with a row's data-kind, and
            // kind:SystemType matches wall, floor, roof and ceiling types; other values are
            // compared with data-section. The Compliance select and the Invalid only checkbox
            // mirror each other through their change handlers. The two data-prm-action buttons
            // receive click handlers from the script that pass their action to ncRun.
            var control = "<section id='ncReviewControls'>" +
                          "<label>" + E(T("Ara", "Search", isEn)) + " <input id='ncSearch' type='search' oninput='ncFilter()'/></label> " +
                          "<label>" + E(T("Bölüm", "Section", isEn)) + " <select id='ncSection' onchange='ncFilter()'>" +
                          "<option value=''>" + E(T("Tümü", "All", isEn)) + "</option>" +
                          "<option value='family'>" + E(T("Family / Tip", "Family / Type", isEn)) + "</option>" +
                          "<option value='kind:SystemType'>" + E(T("Sistem Tipleri (Tümü)", "System Types (All)", isEn)) + "</option>" +
                          "<option value='kind:WallType'>" + E(T("Duvar / Sistem Tipleri (WallType)", "Wall Types", isEn)) + "</option>" +
                          "<option value='material'>" + E(T("Malzeme", "Material", isEn)) + "</option>" +
                          "<option value='health'>" + E(T("Görünüm / Pafta / Metraj / Kat (Tümü)", "Views / Sheets / Schedules / Levels", isEn)) + "</option>" +
                          "<option value='kind:View'>" + E(T("Görünüşler", "Views", isEn)) + "</option>" +
                          "<option value='kind:ViewTemplate'>" + E(T("Görünüm Şablonları", "View Templates", isEn)) + "</option>" +
                          "<option value='kind:ViewSchedule'>" + E(T("Metrajlar (Schedule)", "Schedules", isEn)) + "</option>" +
                          "<option value='kind:ViewSheet'>" + E(T("Paftalar (Sheet)", "Sheets", isEn)) + "</option>" +
                          "<option value='kind:Level'>" + E(T("Katlar (Level)", "Levels", isEn)) + "</option>" +
                          "</select></label> " +
                          "<label>" + E(T("Uyum Filtresi", "Compliance", isEn)) + " <select id='ncCompliance' onchange='ncOnComplianceChange()'>" +
                          "<option value=''>" + E(T("Tümü", "All", isEn)) + "</option>" +
                          "<option value='invalid'>" + E(T("Şablona Uymayan (Hatalı)", "Non-Compliant (Invalid)", isEn)) + "</option>" +
                          "<option value='fixable'>" + E(T("Değişime Uygun (Onarılabilir)", "Fixable (With Proposal)", isEn)) + "</option>" +
                          "<option value='no_proposal'>" + E(T("Öneri Üretilmeyen (Manuel)", "Manual Edit Needed", isEn)) + "</option>" +
                          "<option value='compliant'>" + E(T("Şablona Uygun (Geçerli)", "Compliant (Valid)", isEn)) + "</option>" +
                          "<option value='space_warn'>" + E(T("Boşluk Uyarılı", "Space Warning", isEn)) + "</option>" +
                          "</select></label> " +
                          "<label><input id='ncInvalidOnly' type='checkbox' onchange='ncOnInvalidToggle()'/>" + E(T("Yalnız hatalı", "Invalid only", isEn)) + "</label> " +
                          "<button type='button' id='ncSelectCompliantBtn' onclick='ncSelectByCompliance(true)'>" + E(T("Şablona Uygun Olanları Seç", "Select Compliant", isEn)) + "</button> " +
                          "<button type='button' id='ncSelectInvalidBtn' onclick='ncSelectByCompliance(false)'>" + E(T("Hatalı Olanları Seç", "Select Invalid", isEn)) + "</button> " +
                          "<button type='button' id='ncSelectFixableBtn' onclick='ncSelectFixable()'>" + E(T("Değişime Uygun Olanları Seç", "Select Fixable", isEn)) + "</button> " +
                          "<button type='button' onclick='ncSelectVisible(true)'>" + E(T("Görünenleri Seç", "Select Visible", isEn)) + "</button> " +
                          "<button type='button' onclick='ncSelectVisible(false)'>" + E(T("Görünenleri Temizle", "Clear Visible", isEn)) + "</button> " +
                          "<button type='button' data-prm-action='select_instances'>" + E(T("Modelde Seç", "Select in Model", isEn)) + "</button> " +
                          "<button type='button' data-prm-action='rename_selected'>" + E(T("Seçili Hedef İsimleri Uygula", "Apply Selected Names", isEn)) + "</button> " +
                          "<span id='ncSelectedCount'></span>" +
                         "<p id='ncStatus' role='status' aria-live='polite'></p></section>";
            // Each token is replaced by a JSON literal rather than a quoted string, so options and
            // uiState arrive as objects and status and language as strings. Status is not
            // HTML-escaped here; the script writes it with textContent, so any markup in it shows
            // as text. The language token is always exactly en or tr, which keeps the script's
            // isEn test in step with the labels built above. The script restores the uiState keys
            // page, scroll_y, active_tab, search_query, section_filter, compliance_filter,
            // invalid_only and csv_search. It applies invalid_only only when the value is a JSON
            // boolean.
            var script = Script
                .Replace("__NC_OPTIONS__", SafeJson(options))
                .Replace("__NC_STATUS__", SafeJson(status))
                .Replace("__NC_LANG__", SafeJson(isEn ? "en" : "tr"))
                .Replace("__NC_UI_STATE__", SafeJson(uiState ?? new System.Collections.Generic.Dictionary<string, object>()));

            // The toolbar goes directly before the audit table. The opening tag is looked for
            // first in its double-quoted and then in its single-quoted id form, using ordinal
            // comparison, and the first form found decides which replacement runs. When neither
            // form occurs, the html passes through unchanged, yet the stylesheet and script are
            // still added. The script then finds no toolbar elements by id; for example, ncFilter
            // runs with an empty search and no section or compliance filter.
            var updatedHtml = html.IndexOf("<table id=\"ncAuditTable\"", System.StringComparison.Ordinal) >= 0 ? html.Replace("<table id=\"ncAuditTable\"", control + "<table id=\"ncAuditTable\"") :
                              html.IndexOf("<table id='ncAuditTable'", System.StringComparison.Ordinal) >= 0 ? html.Replace("<table id='ncAuditTable'", control + "<table id='ncAuditTable'") : html;

            // Light rules apply by default, and every dark rule is scoped under
            // html[data-theme="dark"] or html.prm-dark, so either marker on the root element
            // re-themes the page. The script's status function writes data-err and data-warn,
            // which select red or amber status text. inspectTargetInput writes data-invalid-char
            // and data-space-warn, which select red or amber target input borders. It never sets
            // both at once, since a space warning is raised only when no forbidden character is
            // found. The disabled-button rule gives the wait cursor seen while an action is
            // pending and the action buttons are disabled.
            var customStyles = """
            <style id='nc-native-theme'>
                /* Light Mode */
                .prm-deck-box { background:#f8fafc !important; border-color:#d6e0eb !important; color:#0f172a; }
                .prm-deck-box h3, .prm-deck-box > div:first-child, .prm-deck-box label { color:#1e3a5f !important; }
                .kpi-card { background:#ffffff; color:#0f172a; border-color:#d6e0eb; }
                .kpi-label { color:#475569; }
                .kpi-val { color:#0f172a; }
                #ncAuditTable, #ncCsvTable { background:#ffffff; color:#0f172a; }
                #ncAuditTable th, #ncCsvTable th { background:#eaf1fa; color:#1e3a5f; }
                #ncAuditTable td, #ncCsvTable td { border-color:#e2e8f0; padding:10px; }
                .diff-tag.old { background:#fee2e2; color:#991b1b; }
                .diff-tag.new { background:#dcfce7; color:#166534; }
                .badge-valid { background:#dcfce7; color:#166534; }
                .badge-warn { background:#fef3c7; color:#b45309; padding:2px 6px; border-radius:4px; font-weight:600; }
                .badge-invalid { background:#fee2e2; color:#991b1b; }
                .id-pill { color:#1D4ED8; font-weight:600; text-decoration:none; }
                #ncReviewControls { display:flex; gap:8px; align-items:center; flex-wrap:wrap; background:#ffffff; border:1px solid #d6e0eb; border-radius:10px; padding:12px 14px; margin:10px 0; }
                #ncReviewControls label { display:flex; gap:6px; align-items:center; font-size:12px; }
                #ncStatus { width:100%; margin:4px 0 0 0; font-size:12px; color:#334155; }
                #ncStatus[data-err="1"] { color:#b91c1c; font-weight:600; }
                #ncStatus[data-warn="1"] { color:#b45309; font-weight:600; }
                #ncReviewControls input, #ncReviewControls select, #ncAuditTable input, #ncCsvSearch { background:#ffffff; color:#0f172a; border:1px solid #b8c8db; border-radius:5px; padding:6px 8px; font-size:12px; }
                #ncAuditTable input.nc-target-input[data-space-warn="1"] { border-color:#d97706 !important; }
                #ncAuditTable input.nc-target-input[data-invalid-char="1"] { border-color:#dc2626 !important; }
                #ncReviewControls button { background:#eff6ff; color:#155e9b; border:1px solid #b8c8db; border-radius:6px; padding:6px 11px; font-size:12px; font-weight:600; cursor:pointer; }
                #ncReviewControls button:disabled { opacity:.55; cursor:wait; }

                /* Dark Mode */
                html[data-theme="dark"] .prm-deck-box, html.prm-dark .prm-deck-box { background:#0f172a !important; border-color:#334155 !important; color:#f1f5f9 !important; }
                html[data-theme="dark"] .prm-deck-box h3, html.prm-dark .prm-deck-box h3, html[data-theme="dark"] .prm-deck-box > div:first-child, html.prm-dark .prm-deck-box > div:first-child, html[data-theme="dark"] .prm-deck-box label, html.prm-dark .prm-deck-box label { color:#93c5fd !important; }
                html[data-theme="dark"] .kpi-card, html.prm-dark .kpi-card { background:#111927 !important; color:#f8fafc !important; border-color:#263449 !important; }
                html[data-theme="dark"] .kpi-label, html.prm-dark .kpi-label { color:#cbd5e1 !important; }
                html[data-theme="dark"] .kpi-val, html.prm-dark .kpi-val { color:#f8fafc !important; }
                html[data-theme="dark"] #ncAuditTable, html.prm-dark #ncAuditTable, html[data-theme="dark"] #ncCsvTable, html.prm-dark #ncCsvTable { background:#111927 !important; color:#e2e8f0 !important; border-color:#263449 !important; }
                html[data-theme="dark"] #ncAuditTable th, html.prm-dark #ncAuditTable th, html[data-theme="dark"] #ncCsvTable th, html.prm-dark #ncCsvTable th { background:#172235 !important; color:#93c5fd !important; }
                html[data-theme="dark"] #ncAuditTable td, html.prm-dark #ncAuditTable td, html[data-theme="dark"] #ncCsvTable td, html.prm-dark #ncCsvTable td { border-color:#263449 !important; }
                html[data-theme="dark"] .badge-warn, html.prm-dark .badge-warn { background:rgba(245,158,11,0.22) !important; color:#fcd34d !important; }
                html[data-theme="dark"] .id-pill, html.prm-dark .id-pill { color:#93C5FD !important; }
                html[data-theme="dark"] #ncStatus, html.prm-dark #ncStatus { color:#cbd5e1 !important; }
                html[data-theme="dark"] #ncStatus[data-err="1"], html.prm-dark #ncStatus[data-err="1"] { color:#fca5a5 !important; }
                html[data-theme="dark"] #ncStatus[data-warn="1"], html.prm-dark #ncStatus[data-warn="1"] { color:#fcd34d !important; }
                html[data-theme="dark"] #ncReviewControls, html.prm-dark #ncReviewControls { background:#111927 !important; border-color:#263449 !important; color:#e2e8f0 !important; }
                html[data-theme="dark"] #ncReviewControls input, html.prm-dark #ncReviewControls input, html[data-theme="dark"] #ncReviewControls select, html.prm-dark #ncReviewControls select, html[data-theme="dark"] #ncAuditTable input, html.prm-dark #ncAuditTable input, html[data-theme="dark"] #ncCsvSearch, html.prm-dark #ncCsvSearch { background:#0b111e !important; color:#f8fafc !important; border-color:#334155 !important; }
                html[data-theme="dark"] #ncReviewControls button, html.prm-dark #ncReviewControls button { background:#1e3a8a !important; color:#e0f2fe !important; border-color:#3b82f6 !important; }
            </style>
            """;

            // The stylesheet lands before </head> and the script before </body>. The script
            // therefore runs after the toolbar and tables are parsed, and can bind handlers,
            // restore filters and run the first ncFilter straight away. Replace acts on every
            // occurrence and returns its input unchanged when a tag is absent, so a page without
            // </body> gets no script at all.
            return updatedHtml.Replace("</head>", customStyles + "</head>").Replace("</body>", "<script>" + script + "</script></body>");
        }

        private static string SafeJson(object value) => Shared.Core.Json.Serialize(value, true, null, false, false).Replace("<", "\\u003c").Replace(">", "\\u003e").Replace("&", "\\u0026").Replace("\u2028", "\\u2028").Replace("\u2029", "\\u2029");
    }
}
