/*
 * Supplies the browser-side script for the tool control panels as one JavaScript string. In that
 * script, renderToolCommandDeck maps a tool id to a canonical id through the alias table. It then
 * writes that tool's form into the prmToolSpecificStudioDeck element, filling pick lists from
 * STATE.modelContext or from built-in sample names. The panel's buttons call
 * triggerVeltavexToolAction, which uses collectDeckPayload to gather the data-prm-key and
 * data-prm-multi controls and the checked table rows into JSON. It sends that JSON to the host as
 * a run_tool message. The module-level __lastRenderedDeckToolId is kept between renders so that an
 * unchanged panel is not rebuilt.
 */
namespace Veltavex.UI;

public static partial class StudioToolDecks
{
    /// <summary>
    /// Returns the same verbatim literal on every call, so there is no state to cache or reset.
    /// Inside the literal, each doubled quote comes out as a single quote in the JavaScript. Any
    /// quote added to the script must therefore be doubled, or the C# string ends early. Backticks
    /// and ${} placeholders pass through untouched and are evaluated only by the JavaScript engine,
    /// never by C#.
    /// </summary>
    public static string GetDeckJs()
    {
        // collectDeckPayload drops keys that match secret, token, password, api_key or webhook,
        // and it drops password inputs. It sends radios only when checked, sends checkboxes as
        // "true" or "false", and turns an empty multi-selection into ["__NONE__"]. When only one
        // of level_ids and levels exists, it copies that one to the other. Checked row boxes count
        // only if their value is a positive integer with no leading zero. For example, rows 12 and
        // 7 give selectedIds [12,7], because the quoted sentinel is swapped for raw numbers. Alias
        // lookup lowercases the id and turns hyphens or spaces into underscores, so "Room-Book:x"
        // becomes solve.room_book. A panel is still rebuilt when forceRebuild is set or the host
        // element is blank.
        return @"function __prmFoldTr(text) {
  return String(text || """")
    .toLocaleLowerCase(""tr-TR"")
    .replace(/ı/g, ""i"")
    .replace(/ş/g, ""s"")
    .replace(/ğ/g, ""g"")
    .replace(/ü/g, ""u"")
    .replace(/ö/g, ""o"")
    .replace(/ç/g, ""c"");
}

function __prmCanonicalHubToolId(toolId) {
  const raw = String(toolId || """").trim();
  if (!raw) return """";
  const colonIdx = raw.indexOf("":"");
  const baseRaw = colonIdx > 0 ? raw.slice(0, colonIdx).trim() : raw;
  let k = baseRaw.toLowerCase().replace(/[-\s]+/g, ""_"");
  if (k.startsWith(""solve."")) k = k.slice(""solve."".length);
  const aliases = {
    health: ""solve.health"", model_health: ""solve.health"", model_health_auditor: ""solve.health"",
    enterprise75: ""solve.enterprise75"", enterprise: ""solve.enterprise75"", enterprise_auditor: ""solve.enterprise75"", enterprise_bim_auditor: ""solve.enterprise75"",
    naming_controller: ""solve.naming_controller"", template_controller: ""solve.naming_controller"", naming: ""solve.naming_controller"",
    ai_qc: ""solve.ai_qc"", ai_qc_checker: ""solve.ai_qc"",
    room_materials: ""solve.room_materials"", room_material: ""solve.room_materials"", room_material_collector: ""solve.room_materials"",
    room_sync: ""solve.room_sync"", room_parameter_synchronizer: ""solve.room_sync"",
    change_finishes: ""solve.change_finishes"",
    finish_by_room: ""solve.finish_by_room"", finish_by_room_data: ""solve.finish_by_room"", room_finisher: ""solve.finish_by_room"", room_finishes: ""solve.finish_by_room"",
    room_to_3d: ""solve.room_to_3d"", roomto3d: ""solve.room_to_3d"",
    room_3d_name: ""solve.room_3d_name"", ""3d_room_name"": ""solve.room_3d_name"",
    wall_area: ""solve.wall_area"", wall_area_calculator: ""solve.wall_area"",
    wall_elevations: ""solve.wall_elevations"", wall_elevation: ""solve.wall_elevations"",
    wall_mark: ""solve.wall_mark"", wall_mark_to: ""solve.wall_mark"",
    wall_openings: ""solve.wall_openings"", wall_opening: ""solve.wall_openings"", wall_opening_by_elements: ""solve.wall_openings"",
    underlay_prep: ""solve.underlay_prep"", underlay_view_prep: ""solve.underlay_prep"",
    remove_categories: ""solve.remove_categories"",
    viewport_liner: ""solve.viewport_liner"", viewport_line: ""solve.viewport_liner"",
    room_book: ""solve.room_book"", room_book_autopilot: ""solve.room_book"", sheet_room_book: ""solve.room_book"",
    logo_to_vector: ""solve.logo_to_vector"", logo2vector: ""solve.logo_to_vector"", sheet_logo_to_vector: ""solve.logo_to_vector"",
    auto_dimension: ""solve.auto_dimension"", auto_dim: ""solve.auto_dimension"", annotation: ""solve.auto_dimension"",
    dimension_inspector: ""solve.dimension_inspector"",
    line_length: ""solve.line_length"", line_lengths: ""solve.line_length"", linelength: ""solve.line_length"",
    capitalizer: ""solve.capitalizer"", capitalizer_project: ""solve.capitalizer""
  };
  return aliases[k] || raw;
}

function buildOpts(list, defVal) {
  const arr = Array.isArray(list) && list.length ? list : (defVal ? [defVal] : []);
  return arr.map(v => `<option value=""${esc(v)}"" ${v === defVal ? ""selected"" : """"}>${esc(v)}</option>`).join("""");
}

function buildMultiCheckboxes(multiKey, list, defaultCheckedCount) {
  const arr = Array.isArray(list) ? list : [];
  if (!arr.length) {
    return `<span style=""font-size:11.5px;color:var(--muted);"">Modelde uygun öğe bulunamadı.</span>`;
  }
  const maxCheck = defaultCheckedCount == null ? arr.length : defaultCheckedCount;
  return arr.map((item, idx) => {
    const chk = idx < maxCheck ? ""checked"" : """";
    return `<label title=""${esc(item)}""><input type=""checkbox"" data-prm-multi=""${esc(multiKey)}"" value=""${esc(item)}"" ${chk}> <span>${esc(item)}</span></label>`;
  }).join("""");
}

function setAllMultiCheckboxes(multiKey, state) {
  document.querySelectorAll(`[data-prm-multi=""${multiKey}""]`).forEach(el => {
    if (el.tagName === ""INPUT"" && el.type === ""checkbox"") {
      const lbl = el.closest(""label"");
      if (!state || !lbl || lbl.style.display !== ""none"") {
        el.checked = !!state;
      }
    } else if (el.tagName === ""SELECT"" && el.multiple) {
      Array.from(el.options || []).forEach(opt => {
        if (!state || !opt.hidden) opt.selected = !!state;
      });
    }
  });
}

function filterMultiCheckboxes(inputEl, containerId) {
  const q = __prmFoldTr(inputEl && inputEl.value).trim();
  const box = document.getElementById(containerId);
  if (!box) return;
  box.querySelectorAll(""label"").forEach(lbl => {
    const txt = __prmFoldTr(lbl.textContent || """");
    lbl.style.display = (!q || txt.indexOf(q) >= 0) ? ""inline-flex"" : ""none"";
  });
}

function __prmIsSecretKey(k) {
  return /secret|token|password|api_key|webhook/i.test(String(k || """"));
}

function collectDeckPayload(subAction) {
  const root = document.getElementById(""prmToolSpecificStudioDeck"");
  const options = [];
  const multiMap = {};
  const optionKeys = new Set();

  if (root) {
    root.querySelectorAll(""[data-prm-key]"").forEach(el => {
      const k = el.getAttribute(""data-prm-key"");
      if (!k || __prmIsSecretKey(k) || String(el.type || """").toLowerCase() === ""password"") return;
      if (el.type === ""radio"") {
        if (el.checked) {
          options.push({ key: k, val: String(el.value || """") });
          optionKeys.add(k.toLowerCase());
        }
      } else if (el.type === ""checkbox"") {
        options.push({ key: k, val: el.checked ? ""true"" : ""false"" });
        optionKeys.add(k.toLowerCase());
      } else {
        options.push({ key: k, val: String(el.value == null ? """" : el.value) });
        optionKeys.add(k.toLowerCase());
      }
    });

    root.querySelectorAll(""[data-prm-multi]"").forEach(el => {
      const mk = el.getAttribute(""data-prm-multi"");
      if (!mk || __prmIsSecretKey(mk)) return;
      if (!Object.prototype.hasOwnProperty.call(multiMap, mk)) multiMap[mk] = [];
      if (el.tagName === ""SELECT"" && el.multiple) {
        Array.from(el.selectedOptions || []).forEach(opt => {
          const v = String(opt.value || """").trim();
          if (v && v !== ""__NONE__"" && !multiMap[mk].includes(v)) multiMap[mk].push(v);
        });
      } else if (el.type === ""checkbox"" && el.checked) {
        const v = String(el.value || """").trim();
        if (v && v !== ""__NONE__"" && !multiMap[mk].includes(v)) multiMap[mk].push(v);
      }
    });
  }

  const multiOptions = Object.keys(multiMap).map(k => ({
    key: k,
    vals: multiMap[k].length > 0 ? multiMap[k] : [""__NONE__""]
  }));
  const hasLevelIds = Object.prototype.hasOwnProperty.call(multiMap, ""level_ids"");
  const hasLevels = Object.prototype.hasOwnProperty.call(multiMap, ""levels"");
  if (hasLevelIds && !hasLevels) {
    multiOptions.push({ key: ""levels"", vals: multiMap[""level_ids""].length > 0 ? multiMap[""level_ids""] : [""__NONE__""] });
  } else if (hasLevels && !hasLevelIds) {
    multiOptions.push({ key: ""level_ids"", vals: multiMap[""levels""].length > 0 ? multiMap[""levels""] : [""__NONE__""] });
  }

  const rowChecks = document.querySelectorAll(""input.prm-row-check, input.prm-row-chk"");
  const selectedRowIdStrings = [];
  rowChecks.forEach(chk => {
    if (!chk.checked) return;
    const raw = String(chk.value == null ? """" : chk.value).trim();
    if (/^[1-9][0-9]*$/.test(raw) && !selectedRowIdStrings.includes(raw)) {
      selectedRowIdStrings.push(raw);
    }
  });

  if (rowChecks.length > 0) {
    const rowVal = selectedRowIdStrings.length > 0 ? selectedRowIdStrings.join("","") : ""__NONE__"";
    const rowArr = selectedRowIdStrings.length > 0 ? selectedRowIdStrings : [""__NONE__""];
    if (!optionKeys.has(""selected_row_ids"")) {
      options.push({ key: ""selected_row_ids"", val: rowVal });
    }
    if (!Object.prototype.hasOwnProperty.call(multiMap, ""selected_row_ids"")) {
      multiOptions.push({ key: ""selected_row_ids"", vals: rowArr });
    }
    if (!Object.prototype.hasOwnProperty.call(multiMap, ""selected_ids"")) {
      multiOptions.push({ key: ""selected_ids"", vals: rowArr });
    }
  }

  const sentinel = ""__PRM_SELECTED_IDS_TOKEN__"";
  const rawJson = JSON.stringify({
    subAction: subAction || ""run"",
    options: options,
    multiOptions: multiOptions,
    selectedIds: sentinel
  });
  return rawJson.replace(`""${sentinel}""`, `[${selectedRowIdStrings.join("","")}]`);
}

function triggerVeltavexToolAction(toolId, subAction) {
  const rawTarget = toolId || STATE.focusedToolId;
  if (!rawTarget) return;
  const knownTools = Array.isArray(STATE.tools) ? STATE.tools : [];
  const hasExact = knownTools.some(t => t && t.id === rawTarget);
  const targetTool = hasExact ? rawTarget : (__prmCanonicalHubToolId(rawTarget) || rawTarget);
  const argJson = collectDeckPayload(subAction || ""run"");
  sendHost(""run_tool"", { toolId: targetTool, argument: argJson });
}

window.__prmSelectNamingRows = function(mode) {
  const tbody = document.getElementById(""res-tbody"");
  if (!tbody) return;
  let picked = 0;
  tbody.querySelectorAll(""tr"").forEach(tr => {
    const chk = tr.querySelector(""input.prm-row-check"");
    if (!chk) return;
    const tds = tr.querySelectorAll(""td"");
    const codeTxt = tds[2] ? String(tds[2].textContent || """").trim().toUpperCase() : """";
    const statusTxt = tds[6] ? String(tds[6].textContent || """").trim().toUpperCase() : """";
    const detailTxt = tds[7] ? String(tds[7].textContent || """").trim() : """";
    let match = false;
    if (mode === ""compliant"") {
      match = statusTxt === ""PASS"" || codeTxt.endsWith("".SPC"") || detailTxt.indexOf(""uyarı ile"") >= 0;
    } else if (mode === ""invalid"") {
      match = statusTxt === ""FAIL"" || (statusTxt === ""WARN"" && !codeTxt.endsWith("".SPC"") && detailTxt.indexOf(""uyarı ile"") < 0);
    } else if (mode === ""space_warn"") {
      match = codeTxt.endsWith("".SPC"") || detailTxt.indexOf(""Boşluk"") >= 0 || detailTxt.indexOf(""boşluk"") >= 0;
    } else if (mode === ""all"") {
      match = true;
    }
    chk.checked = match;
    if (match) picked++;
  });
  if (typeof showToast === ""function"") {
    showToast(mode === ""compliant""
      ? `${picked} şablona uygun öğe seçildi.`
      : (mode === ""invalid"" ? `${picked} standart dışı öğe seçildi.` : `${picked} öğe seçildi.`));
  }
};

window.__prmCapTransformJs = function() {
  const sampleEl = document.getElementById(""prmCapSampleInput"");
  const outEl = document.getElementById(""prmCapSampleOutput"");
  if (!sampleEl || !outEl) return;
  const modeEl = document.querySelector('#prmToolSpecificStudioDeck [data-prm-key=""mode""]');
  const trEl = document.querySelector('#prmToolSpecificStudioDeck [data-prm-key=""turkish_locale""]');
  const trimEl = document.querySelector('#prmToolSpecificStudioDeck [data-prm-key=""trim_spaces""]');
  const frEl = document.querySelector('#prmToolSpecificStudioDeck [data-prm-key=""find_replace""]');

  let txt = sampleEl.value || ""z-101 ıslak hacim & şaft detayı (kopya 1)"";
  const mode = modeEl ? modeEl.value : ""all_caps"";
  const useTr = !trEl || trEl.checked;
  if (trimEl && trimEl.checked) txt = txt.replace(/\s+/g, "" "").trim();
  if (frEl && frEl.value && frEl.value.includes(""|"")) {
    const parts = frEl.value.split(""|"");
    if (parts[0]) txt = txt.split(parts[0]).join(parts[1] || """");
  }
  const toUp = s => useTr ? s.toLocaleUpperCase(""tr-TR"") : s.toUpperCase();
  const toLo = s => useTr ? s.toLocaleLowerCase(""tr-TR"") : s.toLowerCase();

  let res = txt;
  if (mode === ""all_caps"") res = toUp(txt);
  else if (mode === ""lowercase"") res = toLo(txt);
  else if (mode === ""capitalize"" || mode === ""sentence_case"") res = txt ? toUp(txt[0]) + toLo(txt.slice(1)) : """";
  else if (mode === ""title_case"") res = toLo(txt).replace(/(^|\s|-|_)\S/g, m => toUp(m));
  else if (mode === ""snake_case"") res = toLo(txt).replace(/\s+/g, ""_"");
  else if (mode === ""upper_snake_case"") res = toUp(txt).replace(/\s+/g, ""_"");
  else if (mode === ""kebab_case"") res = toLo(txt).replace(/\s+/g, ""-"");
  else if (mode === ""dot_case"") res = toLo(txt).replace(/\s+/g, ""."");
  else if (mode === ""pascal_case"") res = toLo(txt).split(/[\s_-]+/).map(w => w ? toUp(w[0]) + w.slice(1) : """").join("""");
  else if (mode === ""camel_case"") {
    const p = toLo(txt).split(/[\s_-]+/).map(w => w ? toUp(w[0]) + w.slice(1) : """").join("""");
    res = p ? toLo(p[0]) + p.slice(1) : """";
  } else if (mode === ""alternating_case"") {
    let idx = 0;
    res = Array.from(txt).map(ch => {
      if (!/[A-Za-zÇĞIİÖŞÜçğıiöşü]/.test(ch)) return ch;
      return (idx++ % 2 === 0) ? toUp(ch) : toLo(ch);
    }).join("""");
  } else if (mode === ""reverse_case"") {
    res = Array.from(txt).map(ch => ch === toUp(ch) ? toLo(ch) : toUp(ch)).join("""");
  }
  outEl.textContent = res;
};

window.__prmSwitchAutoDimTab = function(idx) {
  [1, 2, 3, 4].forEach(i => {
    const p = document.getElementById(""prm-adim-tab-"" + i);
    const b = document.getElementById(""prm-adim-btn-"" + i);
    if (p) p.hidden = (i !== idx);
    if (b) b.classList.toggle(""active"", i === idx);
  });
};

window.__prmApplyOpeningPreset = function(mmVal) {
  [""clearance_top_mm"", ""clearance_bottom_mm"", ""clearance_left_mm"", ""clearance_right_mm""].forEach(k => {
    const el = document.querySelector(`#prmToolSpecificStudioDeck [data-prm-key=""${k}""]`);
    if (el) el.value = String(mmVal);
  });
  const lbl = document.getElementById(""prmOpeningSvgLabel"");
  if (lbl) lbl.textContent = `Pay: +${mmVal} mm (4 Yön)`;
};

window.__prmSetVlColorPreset = function(hex) {
  const picker = document.getElementById(""prm-vl-color-picker"");
  if (picker) picker.value = hex;
  const lbl = document.getElementById(""prmVlColorLabel"");
  if (lbl) lbl.textContent = hex;
};

window.__prmApplyAutoDimPreset = function(presetKey) {
  const map = {
    overview: [""ext_overall"", ""grids""],
    construction: [""ext_overall"", ""ext_openings"", ""ext_walls"", ""grids""],
    full_plan: [""ext_overall"", ""ext_openings"", ""ext_walls"", ""grids"", ""int_rooms"", ""int_openings"", ""int_walls""],
    exterior_overall: [""ext_overall"", ""ext_openings""],
    interior_openings: [""int_rooms"", ""int_openings"", ""int_walls""],
    axes_bays: [""grids"", ""ext_overall""]
  };
  const active = map[presetKey] || map.full_plan;
  document.querySelectorAll('#prmToolSpecificStudioDeck [data-prm-multi=""layers""]').forEach(chk => {
    chk.checked = active.includes(chk.value);
  });
};

window.__prmSyncRmAliases = function() {
  const pair = (srcKey, dstKey, isCheck) => {
    const src = document.querySelector(`#prmToolSpecificStudioDeck [data-prm-key=""${srcKey}""]`);
    const dst = document.querySelector(`#prmToolSpecificStudioDeck [data-prm-key=""${dstKey}""]`);
    if (src && dst) dst.value = isCheck ? (src.checked ? ""true"" : ""false"") : String(src.value || """");
  };
  pair(""mat"", ""include_materials"", true);
  pair(""vol"", ""include_volume"", true);
  pair(""area"", ""include_area"", true);
  pair(""elem"", ""include_elements"", true);
  pair(""breakdown"", ""include_breakdown"", true);
  pair(""finish_schedule"", ""include_finish_schedule"", true);
  pair(""skirting"", ""include_skirting"", true);
  pair(""scope"", ""mode"", false);
};

window.__prmSyncR3dLevelAlias = function() {
  const sel = document.querySelector('#prmToolSpecificStudioDeck [data-prm-key=""level_filter""]');
  const hid = document.querySelector('#prmToolSpecificStudioDeck [data-prm-key=""level_name""]');
  if (sel && hid) hid.value = sel.value || """";
};

window.__prmSyncMirror = function(srcKey, dstKey) {
  const src = document.querySelector(`#prmToolSpecificStudioDeck [data-prm-key=""${srcKey}""]`);
  const dst = document.querySelector(`#prmToolSpecificStudioDeck [data-prm-key=""${dstKey}""]`);
  if (src && dst) dst.value = src.value == null ? """" : String(src.value);
};

window.__prmFilterRemoveCatTab = function(tab) {
  const sel = document.querySelector('#prmToolSpecificStudioDeck [data-prm-key=""category_tab""]');
  if (sel && typeof tab === ""string"") sel.value = tab;
  const box = document.getElementById(""prmCatListBox"");
  if (!box) return;
  const annoRe = /dimension|tag|text|grid|level|symbol|annotation|callout|section|elevation|revision|detail/i;
  const anaRe = /analytical|loads|boundary conditions/i;
  const impRe = /import|\.dwg|\.dxf|raster/i;
  box.querySelectorAll(""label"").forEach(lbl => {
    const t = String(lbl.textContent || """");
    let show = true;
    if (tab === ""imports"") show = impRe.test(t);
    else if (tab === ""analytical"") show = anaRe.test(t);
    else if (tab === ""annotation"") show = annoRe.test(t);
    else if (tab === ""model"") show = !annoRe.test(t) && !anaRe.test(t) && !impRe.test(t);
    lbl.style.display = show ? ""inline-flex"" : ""none"";
  });
};

window.__prmApplyRemoveRolePreset = function(presetKey) {
  const box = document.getElementById(""prmCatListBox"");
  if (!box || !presetKey || presetKey === ""none"") return;
  const sets = {
    clutter_clean: /import|analytical|mass|topography|entourage|planting|detail/i,
    arch_permit: /analytical|structural|duct|pipe|conduit|cable tray|mechanical|electrical|plumbing|import/i,
    str_analysis: /furniture|planting|entourage|lighting|plumbing|casework|specialty|import/i,
    mep_clash: /furniture|planting|entourage|analytical|import|mass/i,
    fire_egress: /analytical|plumbing|mechanical|cable tray|conduit|furniture|planting/i
  };
  const re = sets[presetKey];
  if (!re) return;
  box.querySelectorAll('input[data-prm-multi=""categories""]').forEach(chk => {
    chk.checked = re.test(String(chk.value || """"));
  });
};

window.__prmHubDpapiAction = function(kind) {
  const svcEl = document.querySelector('#prmToolSpecificStudioDeck [data-prm-key=""ai_service""]');
  const keyEl = document.getElementById(""prmQcDpapiKey"");
  const statusEl = document.getElementById(""prmQcDpapiStatus"");
  const svc = svcEl ? String(svcEl.value || ""gemini"") : ""gemini"";
  if (kind === ""save"") {
    const val = keyEl ? String(keyEl.value || """").trim() : """";
    if (!val) {
      if (statusEl) statusEl.textContent = ""Anahtar boş olamaz."";
      return;
    }
    if (keyEl) keyEl.value = """";
    if (typeof window.__veltavexSaveSecret === ""function"") {
      window.__veltavexSaveSecret(svc, val);
    } else {
      sendHost(""save_credential"", { service: svc, key: svc, secret: val });
    }
    if (statusEl) statusEl.textContent = ""DPAPI kayıt isteği gönderildi."";
  } else if (kind === ""clear"") {
    if (typeof window.__veltavexDeleteSecret === ""function"") {
      window.__veltavexDeleteSecret(svc);
    } else {
      sendHost(""delete_credential"", { service: svc, key: svc });
    }
    if (statusEl) statusEl.textContent = ""DPAPI silme isteği gönderildi."";
  } else if (kind === ""check"") {
    if (typeof window.__veltavexCheckSecret === ""function"") {
      window.__veltavexCheckSecret(svc);
    } else {
      sendHost(""check_credential"", { service: svc, key: svc });
    }
    if (statusEl) statusEl.textContent = ""DPAPI durumu kontrol ediliyor..."";
  }
};

const __prmDeckSvg = {
  scan: '<svg class=""prm-deck-svg"" viewBox=""0 0 16 16"" fill=""none"" stroke=""currentColor"" stroke-width=""1.6"" aria-hidden=""true""><circle cx=""7"" cy=""7"" r=""4.5""/><path d=""M10.5 10.5l3.5 3.5""/></svg>',
  sync: '<svg class=""prm-deck-svg"" viewBox=""0 0 16 16"" fill=""none"" stroke=""currentColor"" stroke-width=""1.6"" aria-hidden=""true""><path d=""M13.5 8a5.5 5.5 0 1 1-1.6-3.9""/><path d=""M13.5 2.5v3h-3""/></svg>',
  clean: '<svg class=""prm-deck-svg"" viewBox=""0 0 16 16"" fill=""none"" stroke=""currentColor"" stroke-width=""1.6"" aria-hidden=""true""><path d=""M2.5 13.5l3.2-3.2M9.2 3.2l3.6 3.6-5.5 5.5-3.6-3.6 5.5-5.5z""/></svg>',
  spark: '<svg class=""prm-deck-svg"" viewBox=""0 0 16 16"" fill=""none"" stroke=""currentColor"" stroke-width=""1.6"" aria-hidden=""true""><path d=""M8 1.5l1.5 4.2L13.7 7.2 9.5 8.7 8 13l-1.5-4.3L2.3 7.2l4.2-1.5L8 1.5z""/></svg>',
  wrench: '<svg class=""prm-deck-svg"" viewBox=""0 0 16 16"" fill=""none"" stroke=""currentColor"" stroke-width=""1.6"" aria-hidden=""true""><path d=""M10.5 2.5a3 3 0 0 0-3.7 3.7L2.5 10.5l3 3 4.3-4.3a3 3 0 0 0 3.7-3.7l-1.8 1.8-2-2 1.8-1.8z""/></svg>',
  eye: '<svg class=""prm-deck-svg"" viewBox=""0 0 16 16"" fill=""none"" stroke=""currentColor"" stroke-width=""1.6"" aria-hidden=""true""><path d=""M1.5 8s2.4-4.2 6.5-4.2S14.5 8 14.5 8s-2.4 4.2-6.5 4.2S1.5 8 1.5 8z""/><circle cx=""8"" cy=""8"" r=""1.8""/></svg>',
  puzzle: '<svg class=""prm-deck-svg"" viewBox=""0 0 16 16"" fill=""none"" stroke=""currentColor"" stroke-width=""1.5"" aria-hidden=""true""><rect x=""2.5"" y=""2.5"" width=""4.5"" height=""4.5"" rx=""1""/><rect x=""9"" y=""2.5"" width=""4.5"" height=""4.5"" rx=""1""/><rect x=""2.5"" y=""9"" width=""4.5"" height=""4.5"" rx=""1""/><rect x=""9"" y=""9"" width=""4.5"" height=""4.5"" rx=""1""/></svg>',
  pen: '<svg class=""prm-deck-svg"" viewBox=""0 0 16 16"" fill=""none"" stroke=""currentColor"" stroke-width=""1.6"" aria-hidden=""true""><path d=""M11.2 2.3l2.5 2.5-7.6 7.6-3.1.6.6-3.1 7.6-7.6z""/></svg>',
  palette: '<svg class=""prm-deck-svg"" viewBox=""0 0 16 16"" fill=""none"" stroke=""currentColor"" stroke-width=""1.5"" aria-hidden=""true""><circle cx=""8"" cy=""8"" r=""5.8""/><circle cx=""5.5"" cy=""6.5"" r=""1"" fill=""currentColor""/><circle cx=""8.5"" cy=""5.2"" r=""1"" fill=""currentColor""/><circle cx=""10.8"" cy=""7.5"" r=""1"" fill=""currentColor""/></svg>',
  ruler: '<svg class=""prm-deck-svg"" viewBox=""0 0 16 16"" fill=""none"" stroke=""currentColor"" stroke-width=""1.6"" aria-hidden=""true""><path d=""M2 5h12v6H2z""/><path d=""M5 5v2.5M8 5v3.5M11 5v2.5""/></svg>',
  floor: '<svg class=""prm-deck-svg"" viewBox=""0 0 16 16"" fill=""none"" stroke=""currentColor"" stroke-width=""1.6"" aria-hidden=""true""><path d=""M2 8l6-3.5L14 8l-6 3.5L2 8z""/><path d=""M2 10.8l6 3.2 6-3.2""/></svg>',
  wall: '<svg class=""prm-deck-svg"" viewBox=""0 0 16 16"" fill=""none"" stroke=""currentColor"" stroke-width=""1.5"" aria-hidden=""true""><rect x=""2"" y=""3"" width=""12"" height=""10"" rx=""1""/><path d=""M2 6.3h12M2 9.7h12M6 3v3.3M10 6.3v3.4M6 9.7V13""/></svg>',
  rocket: '<svg class=""prm-deck-svg"" viewBox=""0 0 16 16"" fill=""none"" stroke=""currentColor"" stroke-width=""1.6"" aria-hidden=""true""><path d=""M4.5 3.2L12.5 8l-8 4.8V3.2z""/></svg>',
  cube: '<svg class=""prm-deck-svg"" viewBox=""0 0 16 16"" fill=""none"" stroke=""currentColor"" stroke-width=""1.6"" aria-hidden=""true""><path d=""M8 1.5l6 3.3v6.4L8 14.5l-6-3.3V4.8L8 1.5z""/><path d=""M2 4.8l6 3.4 6-3.4M8 8.2v6.3""/></svg>',
  tag: '<svg class=""prm-deck-svg"" viewBox=""0 0 16 16"" fill=""none"" stroke=""currentColor"" stroke-width=""1.6"" aria-hidden=""true""><path d=""M2.5 2.5h5.2l5.8 5.8-5.2 5.2-5.8-5.8V2.5z""/><circle cx=""5.7"" cy=""5.7"" r=""1"" fill=""currentColor""/></svg>',
  frame: '<svg class=""prm-deck-svg"" viewBox=""0 0 16 16"" fill=""none"" stroke=""currentColor"" stroke-width=""1.6"" aria-hidden=""true""><rect x=""2"" y=""2.5"" width=""12"" height=""11"" rx=""1.5""/><path d=""M2 10.5l3.2-3 2.6 2.5 2.4-2.2L14 11""/></svg>',
  hash: '<svg class=""prm-deck-svg"" viewBox=""0 0 16 16"" fill=""none"" stroke=""currentColor"" stroke-width=""1.6"" aria-hidden=""true""><path d=""M6 2.5L4.5 13.5M11.5 2.5L10 13.5M2.5 6h11M2 10h11""/></svg>',
  hole: '<svg class=""prm-deck-svg"" viewBox=""0 0 16 16"" fill=""none"" stroke=""currentColor"" stroke-width=""1.6"" aria-hidden=""true""><rect x=""2"" y=""2.5"" width=""12"" height=""11"" rx=""1.5""/><circle cx=""8"" cy=""8"" r=""2.6""/></svg>',
  plan: '<svg class=""prm-deck-svg"" viewBox=""0 0 16 16"" fill=""none"" stroke=""currentColor"" stroke-width=""1.5"" aria-hidden=""true""><rect x=""2"" y=""2"" width=""12"" height=""12"" rx=""1.2""/><path d=""M2 7h6v7M8 9.5h6""/></svg>',
  door: '<svg class=""prm-deck-svg"" viewBox=""0 0 16 16"" fill=""none"" stroke=""currentColor"" stroke-width=""1.6"" aria-hidden=""true""><path d=""M3.5 13.5V2.5h7v11M2 13.5h12""/><circle cx=""8.5"" cy=""8"" r=""0.8"" fill=""currentColor""/></svg>',
  trash: '<svg class=""prm-deck-svg"" viewBox=""0 0 16 16"" fill=""none"" stroke=""currentColor"" stroke-width=""1.6"" aria-hidden=""true""><path d=""M3 4.5h10M6 4.5V3h4v1.5M4.5 4.5l.7 8.5h5.6l.7-8.5""/></svg>',
  text: '<svg class=""prm-deck-svg"" viewBox=""0 0 16 16"" fill=""none"" stroke=""currentColor"" stroke-width=""1.6"" aria-hidden=""true""><path d=""M3 4h10M8 4v9""/></svg>',
  exportDoc: '<svg class=""prm-deck-svg"" viewBox=""0 0 16 16"" fill=""none"" stroke=""currentColor"" stroke-width=""1.6"" aria-hidden=""true""><path d=""M4 2.5h5l3.5 3.5v7.5H4V2.5z""/><path d=""M9 2.5V6h3.5M6.5 9.5h3""/></svg>',
  shield: '<svg class=""prm-deck-svg"" viewBox=""0 0 16 16"" fill=""none"" stroke=""currentColor"" stroke-width=""1.6"" aria-hidden=""true""><path d=""M8 2l5 2v4c0 3-2.2 5-5 6-2.8-1-5-3-5-6V4l5-2z""/></svg>',
  check: '<svg class=""prm-deck-svg"" viewBox=""0 0 16 16"" fill=""none"" stroke=""currentColor"" stroke-width=""1.7"" aria-hidden=""true""><path d=""M3.2 8.4l3.1 3.1 6.5-6.6""/></svg>',
  undo: '<svg class=""prm-deck-svg"" viewBox=""0 0 16 16"" fill=""none"" stroke=""currentColor"" stroke-width=""1.6"" aria-hidden=""true""><path d=""M4.5 6H10a3.5 3.5 0 1 1 0 7H7.5""/><path d=""M6.5 3.5L4 6l2.5 2.5""/></svg>'
};

function __prmToolIconHtml(toolId) {
  const canonicalId = __prmCanonicalHubToolId(toolId);
  const t = (STATE.tools || []).find(x => x.id === canonicalId || x.id === toolId);
  if (t && t.iconDataUri) {
    const darkSrc = t.iconDarkDataUri || t.iconDataUri;
    return `<span class=""prm-sbox-ico"" aria-hidden=""true""><img class=""prm-ico-light"" src=""${esc(t.iconDataUri)}"" alt="""" /><img class=""prm-ico-dark"" src=""${esc(darkSrc)}"" alt="""" /></span>`;
  }
  return """";
}

let __lastRenderedDeckToolId = """";

function renderToolCommandDeck(toolId, forceRebuild) {
  const host = document.getElementById(""prmToolSpecificStudioDeck"");
  if (!host) return;
  const canonicalId = __prmCanonicalHubToolId(toolId) || toolId;
  if (!forceRebuild && __lastRenderedDeckToolId === canonicalId && host.innerHTML.trim().length > 0) {
    return;
  }
  __lastRenderedDeckToolId = canonicalId;
  const ctx = STATE.modelContext || {};
  const levels = ctx.levels && ctx.levels.length ? ctx.levels : [""00_ZEMİN KAT"", ""01_NORMAL KAT"", ""02_NORMAL KAT"", ""B1_BODRUM KAT""];
  const views = ctx.views && ctx.views.length ? ctx.views : [""00_ZEMİN KAT PLANI"", ""01_NORMAL KAT PLANI"", ""02_NORMAL KAT PLANI""];
  const templates = ctx.viewTemplates && ctx.viewTemplates.length ? ctx.viewTemplates : [""VT_MİMARİ_UYGULAMA_1-50"", ""VT_TAVAN_PLANI_1-50"", ""VT_YANGIN_TAHLİYE""];
  const schedules = ctx.schedules && ctx.schedules.length ? ctx.schedules : [""Mahal Listesi (Room Schedule)"", ""İnce Yapı Kaplama Cetveli""];
  const wallTypes = ctx.wallTypes && ctx.wallTypes.length ? ctx.wallTypes : [""PRMT_Dış Cephe 30cm"", ""PRMT_İç Bölme Tuğla 15cm"", ""PRMT_Alçıpan Bölme 12.5cm""];
  const lineStyles = ctx.lineStyles && ctx.lineStyles.length ? ctx.lineStyles : [""<Thin Lines>"", ""<Medium Lines>"", ""<Wide Lines>"", ""<Hidden Lines>"", ""PRMT_Yangın Kaçış Hattı""];
  const dimTypes = ctx.dimensionTypes && ctx.dimensionTypes.length ? ctx.dimensionTypes : [""Linear - 2.25mm Trebuchet MS"", ""Linear - 2.5mm Arial"", ""PRMT_Kurumsal Ölçü Stili""];
  const elevTypes = ctx.elevationTypes && ctx.elevationTypes.length ? ctx.elevationTypes : [""Interior Elevation"", ""PRMT_İç Cephe Görünüşü 1:50""];
  const categories = ctx.categories && ctx.categories.length ? ctx.categories : [""Walls"", ""Doors"", ""Windows"", ""Rooms"", ""Floors"", ""Ceilings"", ""Furniture"", ""Mechanical Equipment"", ""Ducts"", ""Pipes"", ""Cable Trays"", ""Imports in Families"", ""Analytical Member""];
  const links = ctx.links && ctx.links.length ? ctx.links : [""Aktif Model (Host)"", ""PRMT_MEP_TESISAT_R26.rvt"", ""PRMT_STATIK_BETONARME_R26.rvt""];
  const rooms = ctx.rooms && ctx.rooms.length ? ctx.rooms : [""101 - ANA GİRİŞ LOBİSİ"", ""104 - TOPLANTI ODASI A"", ""208 - AÇIK OFİS ALANI""];
  const roomParams = ctx.roomParameters && ctx.roomParameters.length ? ctx.roomParameters : [""Floor Finish"", ""Wall Finish"", ""Ceiling Finish"", ""Base Finish"", ""Department"", ""Comments"", ""Occupancy"", ""Name"", ""Number""];
  const wallParams = ctx.wallParameters && ctx.wallParameters.length ? ctx.wallParameters : [""Comments"", ""Mark"", ""Type Mark"", ""Fire Rating""];
  const hostedParams = ctx.hostedParameters && ctx.hostedParameters.length ? ctx.hostedParameters : [""Mark"", ""Comments"", ""Door Number"", ""Host_Wall_Mark""];
  const hostedTypes = ctx.hostedFamilyTypes && ctx.hostedFamilyTypes.length ? ctx.hostedFamilyTypes : [""Doors • Tek Kanat Ahşap Kapı 90x210"", ""Doors • Yangın Kapısı 100x210"", ""Windows • Alüminyum Doğrama 150x140""];
  const titleBlocks = ctx.titleBlocks && ctx.titleBlocks.length ? ctx.titleBlocks : [""A1 Metrik Antet (841x594 mm)"", ""A3 Mahal Föyü Anteti (420x297 mm)""];

  let html = """";

  switch (canonicalId) {
    // =========================================================================
    // 1. MODEL HEALTH AUDITOR
    // =========================================================================
    case ""solve.model_health_auditor"":
    case ""solve.health"":
      html = `
      <div class=""prm-sbox"">
        <div class=""prm-sbox-head"">
          <div class=""prm-sbox-title"">${__prmToolIconHtml(""solve.health"")}8 Eksenli Model Sağlık & Hijyen Kontrol Güvertesi</div>
          <span class=""prm-sbox-badge"">8 Eksen (HLT-01..08) • Pre-Flight Profili • Dry-Run & BCF</span>
        </div>
        <div class=""prm-sgrid-4"">
          <div class=""prm-sfield"">
            <label>Denetim Ekseni Filtresi</label>
            <select data-prm-key=""axis_filter"">
              <option value=""all"" selected>Tüm 8 Eksen (Tam Denetim)</option>
              <option value=""warnings"">Eksen 1 • Revit Warnings (Uyarılar)</option>
              <option value=""cad"">Eksen 2 • Import CAD vs Link CAD</option>
              <option value=""inplace"">Eksen 3 • In-Place Family Yoğunluğu</option>
              <option value=""rooms"">Eksen 4 • Yerleşmemiş / Sıfır Alanlı Odalar</option>
              <option value=""templates"">Eksen 5 • Şablonsuz Görünümler</option>
              <option value=""unplaced_views"">Eksen 6 • Paftaya Yerleşmemiş Görünümler</option>
              <option value=""links"">Eksen 7 • Revit Link Koordinasyonu</option>
              <option value=""sheets"">Eksen 8 • Pafta & Open-Sync Cezası</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Uyarı Eşigi (Warning Limit)</label>
            <input type=""number"" data-prm-key=""warning_limit"" value=""100"" min=""10"" max=""2000"">
          </div>
          <div class=""prm-sfield"">
            <label>Pre-Flight Profili</label>
            <select data-prm-key=""preflight_profile"">
              <option value=""default"" selected>Standart Ofis Profili</option>
              <option value=""ISO19650"">ISO 19650 Teslim</option>
              <option value=""PERMIT_TESLIM"">Ruhsat / Uygulama Onayı</option>
              <option value=""LOD350"">LOD 350 Koordinasyon</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Otomatik İyileştirme Kapsamı</label>
            <select data-prm-key=""remediate_mode"">
              <option value=""safe"" selected>Güvenli Temizlik (Yerleşmemiş Oda + Altlık)</option>
              <option value=""unplaced_rooms"">Sadece Yerleşmemiş (Unplaced) Odaları Sil</option>
              <option value=""underlays"">Sadece Açık Altlıkları (Underlay) Kapat</option>
            </select>
          </div>
        </div>
        <div class=""prm-schecks"">
          <label><input type=""checkbox"" data-prm-key=""include_warnings"" checked> Uyarı Kümelerini (Top 15) Listele</label>
          <label><input type=""checkbox"" data-prm-key=""include_cad"" checked> Import CAD Örneklerini Raporla</label>
          <label><input type=""checkbox"" data-prm-key=""include_inplace"" checked> In-Place Family Elemanlarını Raporla</label>
          <label><input type=""checkbox"" data-prm-key=""only_issues""> Sadece Uyarı ve Hataları (WARN/FAIL) Göster</label>
        </div>
        <div class=""prm-sactions"">
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.health', 'set_preflight_profile')"">${__prmDeckSvg.shield}Pre-Flight Profili Uygula</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.health', 'audit')"">${__prmDeckSvg.sync}8 Ekseni Yeniden Tara</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.health', 'autoremediate_dryrun')"">${__prmDeckSvg.eye}Ön-İzleme (Dry-Run)</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.health', 'isolate')"">${__prmDeckSvg.eye}İzole Et</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.health', 'sectionbox')"">${__prmDeckSvg.cube}Section Box</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.health', 'reset_view')"">${__prmDeckSvg.undo}Görünümü Sıfırla</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.health', 'snapshot')"">${__prmDeckSvg.frame}Snapshot</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.health', 'export_csv')"">${__prmDeckSvg.exportDoc}CSV</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.health', 'export_xlsx')"">${__prmDeckSvg.exportDoc}XLSX</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.health', 'export_bcf')"">${__prmDeckSvg.exportDoc}BCF</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.health', 'export_executive_bundle')"">${__prmDeckSvg.exportDoc}Yönetici Paketi</button>
          <button class=""prm-sbtn warn"" onclick=""triggerVeltavexToolAction('solve.health', 'delete_unplaced_rooms')"">${__prmDeckSvg.clean}Yerleşmemiş Odaları Temizle (Tx)</button>
          <button class=""prm-sbtn success"" onclick=""triggerVeltavexToolAction('solve.health', 'auto_remediate')"">${__prmDeckSvg.spark}Güvenli Otomatik İyileştir (Tx)</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.health', 'open_classic')"">${__prmDeckSvg.wrench}Klasik</button>
        </div>
      </div>`;
      break;

    // =========================================================================
    // 2. ENTERPRISE BIM AUDITOR (75 MOTOR)
    // =========================================================================
    case ""solve.enterprise_bim_auditor"":
    case ""solve.enterprise75"":
      html = `
      <div class=""prm-sbox"">
        <div class=""prm-sbox-head"">
          <div class=""prm-sbox-title"">${__prmToolIconHtml(""solve.enterprise75"")}Kurumsal BIM Denetçisi (15 Mühendislik Dalgası • 75 Motor)</div>
          <span class=""prm-sbox-badge"">ISO 19650 • LOD 200–500 • BEP Profilleri • Dry-Run Çakışma Analizi</span>
        </div>
        <div class=""prm-sgrid-3"">
          <div class=""prm-sfield"">
            <label>Aşama / Mühendislik Dalgası (Wave 01 – 15)</label>
            <select data-prm-key=""wave_filter"">
              <option value=""stage_1_4"" selected>Aşama 1: Dalga 01–04 — BEP, Kat, Mahal (Hızlı)</option>
              <option value=""stage_5_8"">Aşama 2: Dalga 05–08 — İnce Yapı, Alan &amp; Duvarlar</option>
              <option value=""stage_9_12"">Aşama 3: Dalga 09–12 — Kapı/Pencere, Görünüm &amp; Pafta</option>
              <option value=""stage_13_15"">Aşama 4: Dalga 13–15 — Family, CAD/Link, Uyarı &amp; ISO</option>
              <option value=""all"">Tüm 15 Dalga (75 Kurumsal Kural — Yavaş Olabilir)</option>
              <option value=""Dalga 01"">Dalga 01 • BEP & Proje Künyesi (ENT-01..05)</option>
              <option value=""Dalga 02"">Dalga 02 • Kat & Kot Bütünlüğü (ENT-06..10)</option>
              <option value=""Dalga 03"">Dalga 03 • Mahal Geometri & Alan (ENT-11..15)</option>
              <option value=""Dalga 04"">Dalga 04 • Mahal Kimlik & Numara (ENT-16..20)</option>
              <option value=""Dalga 05"">Dalga 05 • İnce Yapı & Kaplama (ENT-21..25)</option>
              <option value=""Dalga 06"">Dalga 06 • Area & Emsal Bütünlüğü (ENT-26..30)</option>
              <option value=""Dalga 07"">Dalga 07 • Duvar Geometri & Metraj (ENT-31..35)</option>
              <option value=""Dalga 08"">Dalga 08 • Duvar Tip & Kodlama (ENT-36..40)</option>
              <option value=""Dalga 09"">Dalga 09 • Kapı/Pencere & Family (ENT-41..45)</option>
              <option value=""Dalga 10"">Dalga 10 • Görünüm & Şablon Disiplini (ENT-46..50)</option>
              <option value=""Dalga 11"">Dalga 11 • Plan, Kesit & 3B Görünüm (ENT-51..55)</option>
              <option value=""Dalga 12"">Dalga 12 • Pafta & Antet Standartları (ENT-56..60)</option>
              <option value=""Dalga 13"">Dalga 13 • CAD & Link Koordinasyonu (ENT-61..65)</option>
              <option value=""Dalga 14"">Dalga 14 • Uyarı & Model Performansı (ENT-66..70)</option>
              <option value=""Dalga 15"">Dalga 15 • Teslim & ISO 19650 Olgunluk (ENT-71..75)</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Sonuç Durum Filtresi</label>
            <select data-prm-key=""status_filter"">
              <option value=""ALL"" selected>Tümü (PASS + WARN + FAIL)</option>
              <option value=""ISSUES"">Sadece Bulgular (WARN + FAIL)</option>
              <option value=""FAIL"">Sadece Kritik İhlaller (FAIL)</option>
              <option value=""PASS"">Sadece Başarılı Kurallar (PASS)</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>BEP / Aşama Kapısı Profili</label>
            <select data-prm-key=""bep_profile"">
              <option value=""iso19650"" selected>ISO 19650 Kurumsal Tam Denetim</option>
              <option value=""ISO19650_CDE"">ISO 19650 CDE Disiplini</option>
              <option value=""permit"">Ruhsat & Uygulama Teslim Kontrolü</option>
              <option value=""takeoff"">Metraj & İhale Hazırlık Kontrolü</option>
              <option value=""LOD200"">RIBA / LOD 200 Konsept</option>
              <option value=""LOD300"">RIBA / LOD 300 Avan Proje</option>
              <option value=""LOD350"">RIBA / LOD 350 Koordinasyon</option>
              <option value=""LOD400"">RIBA / LOD 400 İmalat</option>
              <option value=""LOD500"">RIBA / LOD 500 As-Built</option>
              <option value=""MEP_SYSTEMS"">MEP Sistem Koordinasyonu</option>
              <option value=""FIRE_LIFE_SAFETY"">Yangın & Can Güvenliği</option>
              <option value=""SUSTAINABILITY_ESG"">Sürdürülebilirlik & ESG</option>
            </select>
          </div>
        </div>
        <div class=""prm-sgrid"">
          <div class=""prm-sfield"">
            <label>Önem Düzeyi (Severity)</label>
            <select data-prm-key=""severity_filter"">
              <option value=""ALL"" selected>Tüm Önem Düzeyleri</option>
              <option value=""CRITICAL"">CRITICAL</option>
              <option value=""HIGH"">HIGH</option>
              <option value=""MEDIUM"">MEDIUM</option>
              <option value=""LOW"">LOW</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Düzeltilebilirlik (Fixable)</label>
            <select data-prm-key=""fixable_filter"">
              <option value=""all"" selected>Tümü</option>
              <option value=""fixable"">Sadece Otomatik Düzeltilebilir (Auto-Fix)</option>
              <option value=""manual"">Sadece Manuel İnceleme</option>
            </select>
          </div>
        </div>
        <div class=""prm-sactions"">
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.enterprise75', 'audit')"">${__prmDeckSvg.scan}Seçili Aşamayı / Dalgayı Çalıştır</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.enterprise75', 'run_bep_profile')"">${__prmDeckSvg.shield}BEP Profilini Çalıştır</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.enterprise75', 'dryrun_batch_engines')"">${__prmDeckSvg.eye}Dry-Run Çakışma Önizle</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.enterprise75', 'export_xlsx')"">${__prmDeckSvg.exportDoc}XLSX</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.enterprise75', 'export_bundle')"">${__prmDeckSvg.exportDoc}Paket</button>
          <button class=""prm-sbtn success"" onclick=""triggerVeltavexToolAction('solve.enterprise75', 'remediate_bep')"">${__prmDeckSvg.wrench}BEP Otomatik Düzeltmelerini Uygula (Tx)</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.enterprise75', 'open_classic')"">${__prmDeckSvg.wrench}Klasik</button>
        </div>
      </div>`;
      break;

    // =========================================================================
    // 3. TEMPLATE / NAMING CONTROLLER
    // =========================================================================
    case ""solve.template_controller"":
    case ""solve.naming_controller"":
      html = `
      <div class=""prm-sbox"">
        <div class=""prm-sbox-head"">
          <div class=""prm-sbox-title"">${__prmToolIconHtml(""solve.naming_controller"")}Kurumsal Adlandırma & Şablon Denetçisi (Naming Controller)</div>
          <span class=""prm-sbox-badge"">Family • Malzeme • Görünüş • Pafta • Kat • Duvar Tipi • Referans JSON/CSV</span>
        </div>
        <div class=""prm-sgrid-4"">
          <div class=""prm-sfield"">
            <label>Kurumsal Önek (Prefix)</label>
            <input type=""text"" data-prm-key=""prefix"" value=""PRMT"" placeholder=""Örn: PRMT, ARC, OFIS"">
          </div>
          <div class=""prm-sfield"">
            <label>Ayırıcı Karakter</label>
            <select data-prm-key=""separator"">
              <option value=""_"" selected>Alt Çizgi (_)</option>
              <option value=""-"">Tire (-)</option>
              <option value=""."">Nokta (.)</option>
              <option value="" "">Boşluk (ISO Uyarılı)</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Bul (Find)</label>
            <input type=""text"" data-prm-key=""find_text"" placeholder=""Örn: Copy 1, Generic"">
          </div>
          <div class=""prm-sfield"">
            <label>Değiştir (Replace)</label>
            <input type=""text"" data-prm-key=""replace_text"" placeholder=""Yeni metin..."">
          </div>
        </div>
        <div class=""prm-sgrid-3"">
          <div class=""prm-sfield"">
            <label>Hazır Referans Şablon Seti</label>
            <select data-prm-key=""reference_preset"">
              <option value=""none"" selected>Özel / Manuel</option>
              <option value=""bundled_templates_json"">Paket İçi Standart Şablonlar (templates.json)</option>
              <option value=""bundled_conventions_json"">ISO 19650 Adlandırma Sözlüğü (naming_conventions.json)</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Harici Referans JSON / CSV / TSV Yolu</label>
            <input type=""text"" data-prm-key=""json_path"" placeholder=""İsteğe bağlı kural dosyası yolu..."">
          </div>
          <div class=""prm-sfield"">
            <label>Şablon Uyum Filtresi (Seçim / Liste)</label>
            <select data-prm-key=""compliance_filter"">
              <option value=""all"" selected>Tümü (Uygun + Hatalı + Uyarılı)</option>
              <option value=""compliant"">Şablona Uygun Olanlar (Geçerli)</option>
              <option value=""invalid"">Şablona Uymayanlar (Hatalı)</option>
              <option value=""space_warn"">Boşluk Uyarılı Olanlar</option>
            </select>
          </div>
        </div>
        <div class=""prm-schecks"">
          <label><input type=""checkbox"" data-prm-key=""cat_families"" checked> Family & Tipler</label>
          <label><input type=""checkbox"" data-prm-key=""cat_views"" checked> Görünüş & Şablonlar</label>
          <label><input type=""checkbox"" data-prm-key=""cat_sheets"" checked> Paftalar (Sheets)</label>
          <label><input type=""checkbox"" data-prm-key=""cat_levels"" checked> Katlar (Levels)</label>
          <label><input type=""checkbox"" data-prm-key=""cat_walltypes"" checked> Duvar Tipleri</label>
          <label><input type=""checkbox"" data-prm-key=""cat_materials"" checked> Malzemeler</label>
          <label><input type=""checkbox"" data-prm-key=""strip_copy"" checked> 'Copy / Kopya' Eklerini Sil</label>
          <label><input type=""checkbox"" data-prm-key=""enforce_upper""> Türkçe BÜYÜK HARF Zorla</label>
          <label><input type=""checkbox"" data-prm-key=""ascii_only""> ASCII Güvenli Karakterler</label>
          <label><input type=""checkbox"" data-prm-key=""allow_spaces"" checked> Boşluklu İsimlere Uyarı İle İzin Ver</label>
        </div>
        <div class=""prm-sactions"">
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.naming_controller', 'audit')"">${__prmDeckSvg.scan}Adlandırmayı Denetle (Önizleme)</button>
          <button type=""button"" class=""prm-sbtn"" onclick=""__prmSelectNamingRows('compliant')"">${__prmDeckSvg.check}Şablona Uygun Olanları Seç</button>
          <button type=""button"" class=""prm-sbtn"" onclick=""__prmSelectNamingRows('invalid')"">${__prmDeckSvg.scan}Şablona Uymayanları Seç</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.naming_controller', 'open_reference_table')"">${__prmDeckSvg.plan}Referans Tablosunu Aç</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.naming_controller', 'fix_views')"">${__prmDeckSvg.eye}Görünüş & Paftaları Düzelt (Tx)</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.naming_controller', 'fix_families')"">${__prmDeckSvg.puzzle}Family & Tipleri Düzelt (Tx)</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.naming_controller', 'fix_materials')"">${__prmDeckSvg.palette}Malzemeleri Düzelt (Tx)</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.naming_controller', 'fix_file_health')"">${__prmDeckSvg.wrench}Dosya Hijyeni (Tx)</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.naming_controller', 'rename_selected')"">${__prmDeckSvg.pen}Seçilileri Yeniden Adlandır (Tx)</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.naming_controller', 'select_instances')"">${__prmDeckSvg.scan}Örnekleri Seç</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.naming_controller', 'export_csv')"">${__prmDeckSvg.exportDoc}CSV</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.naming_controller', 'export_xlsx')"">${__prmDeckSvg.exportDoc}XLSX</button>
          <button class=""prm-sbtn primary"" onclick=""triggerVeltavexToolAction('solve.naming_controller', 'fix_all')"">${__prmDeckSvg.spark}Tüm İsimleri Normalize Et (Tx)</button>
        </div>
      </div>`;
      break;

    // =========================================================================
    // 4. AI QC CHECKER
    // =========================================================================
    case ""solve.ai_qc_checker"":
    case ""solve.ai_qc"":
      html = `
      <div class=""prm-sbox"">
        <div class=""prm-sbox-head"">
          <div class=""prm-sbox-title"">${__prmToolIconHtml(""solve.ai_qc"")}AI QC Checker • İstatistiksel Z-Skoru & Gemini AI Denetim Motoru</div>
          <span class=""prm-sbox-badge"">7 Çevrimdışı Şablon • Gemini AI + DPAPI • Dry-Run & Otomatik İyileştirme</span>
        </div>
        <div class=""prm-sgrid-4"">
          <div class=""prm-sfield"">
            <label>Denetim Kapsamı</label>
            <select data-prm-key=""scope"">
              <option value=""entire_model"" selected>Tüm Model (Entire Project)</option>
              <option value=""active_view"">Sadece Aktif Görünüm</option>
              <option value=""rooms_walls"">Sadece Mahal & Duvar Anomalileri</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Z-Skoru Sapma Eşiği (σ)</label>
            <select data-prm-key=""z_threshold"">
              <option value=""1.8"">Hassas (|Z| &gt; 1.8σ)</option>
              <option value=""2.2"" selected>Standart Mühendislik (|Z| &gt; 2.2σ)</option>
              <option value=""2.8"">Sadece Uç Sapmalar (|Z| &gt; 2.8σ)</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Yapay Zeka Sağlayıcısı (DPAPI)</label>
            <select data-prm-key=""ai_service"">
              <option value=""gemini"" selected>Google Gemini AI</option>
              <option value=""offline"">Sadece Çevrimdışı (Deterministik)</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Gemini Model</label>
            <select id=""prmQcGeminiModel"" data-prm-key=""ai_model"">
              <option value=""gemini-4-hydrogen"" selected>gemini-4-hydrogen (Varsayılan)</option>
              <option value=""gemini-4-argon"">gemini-4-argon</option>
              <option value=""gemini-4-neon"">gemini-4-neon</option>
              <option value=""gemini-4-carbon"">gemini-4-carbon</option>
              <option value=""gemini-3.8-flash"">gemini-3.8-flash</option>
              <option value=""gemini-3.5-flash-lite"">gemini-3.5-flash-lite</option>
            </select>
          </div>
        </div>
        <div class=""prm-sgrid"">
          <div class=""prm-sfield"">
            <label>Özel Kural / Doğal Dil AI Talimatı (ai_rules)</label>
            <input type=""text"" data-prm-key=""ai_rules"" oninput=""__prmSyncMirror('ai_rules','custom_rules')"" placeholder=""Örn: Min tavan yüksekliği 2.60m, merdiven kovası yangın kapısı kontrolü"">
            <input type=""hidden"" data-prm-key=""custom_rules"" value="""">
          </div>
          <div class=""prm-sfield"">
            <label>Windows DPAPI Anahtar Yönetimi (<span id=""prmQcDpapiStatus"">Güvenli Kasa</span>)</label>
            <div class=""prm-mini-row"">
              <input type=""password"" id=""prmQcDpapiKey"" placeholder=""Gemini API Key (kaydetmek için yazın)..."" style=""flex:1;min-width:140px;"">
              <button type=""button"" class=""prm-pill-btn"" onclick=""__prmHubDpapiAction('save')"">Kaydet</button>
              <button type=""button"" class=""prm-pill-btn"" onclick=""__prmHubDpapiAction('check')"">Durum</button>
              <button type=""button"" class=""prm-pill-btn"" onclick=""__prmHubDpapiAction('clear')"">Sil</button>
            </div>
          </div>
        </div>
        <div class=""prm-sfield"" style=""margin-bottom:10px;"">
          <label>Özel Kural JSON Tanımı (custom_rules_json)</label>
          <textarea data-prm-key=""custom_rules_json"" placeholder='[{""id"":""CUSTOM-01"",""category"":""Rooms"",""check"":""min_area_m2"",""value"":4.0}]'></textarea>
        </div>
        <div class=""prm-schecks"">
          <label><input type=""checkbox"" data-prm-key=""qc_arch"" checked> Mimari Mahal & Duvar Z-Skoru</label>
          <label><input type=""checkbox"" data-prm-key=""qc_struct"" checked> Taşıyıcı Sistem (Struct)</label>
          <label><input type=""checkbox"" data-prm-key=""qc_mep"" checked> MEP & Tesisat</label>
          <label><input type=""checkbox"" data-prm-key=""qc_views"" checked> Görünüm & Underlay</label>
          <label><input type=""checkbox"" data-prm-key=""qc_sheets"" checked> Pafta & Revizyon</label>
          <label><input type=""checkbox"" data-prm-key=""qc_naming"" checked> Adlandırma Standartları</label>
          <label><input type=""checkbox"" data-prm-key=""cat_gemini"" checked> Gemini AI Destekli Yorumlama</label>
          <label><input type=""checkbox"" data-prm-key=""clear_underlay"" checked> İyileştirmede Underlay Kapat</label>
          <label><input type=""checkbox"" data-prm-key=""normalize_names"" checked> İyileştirmede Bozuk İsim Düzelt</label>
        </div>
        <div class=""prm-sactions"">
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.ai_qc', 'offline_qc')"">${__prmDeckSvg.scan}Deterministik & Z-Skoru Analizi</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.ai_qc', 'run_offline_qc')"">${__prmDeckSvg.shield}Çevrimdışı 7 Şablon Denetimi</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.ai_qc', 'evaluate_custom_rules')"">${__prmDeckSvg.check}JSON Kurallarını Değerlendir</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.ai_qc', 'run_ai_audit')"">${__prmDeckSvg.spark}Gemini AI Denetimi</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.ai_qc', 'fetch_models')"">${__prmDeckSvg.sync}Modelleri Yenile</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.ai_qc', 'remediate_dryrun')"">${__prmDeckSvg.eye}Dry-Run Planla</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.ai_qc', 'isolate_issues')"">${__prmDeckSvg.eye}Bulguları İzole Et</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.ai_qc', 'sectionbox_issues')"">${__prmDeckSvg.cube}Section Box</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.ai_qc', 'reset_view')"">${__prmDeckSvg.undo}Görünümü Sıfırla</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.ai_qc', 'snapshot_qc')"">${__prmDeckSvg.frame}Snapshot</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.ai_qc', 'export_csv')"">${__prmDeckSvg.exportDoc}CSV</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.ai_qc', 'export_xlsx')"">${__prmDeckSvg.exportDoc}XLSX</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.ai_qc', 'export_bcf')"">${__prmDeckSvg.exportDoc}BCF</button>
          <button class=""prm-sbtn warn"" onclick=""triggerVeltavexToolAction('solve.ai_qc', 'auto_fix')"">${__prmDeckSvg.wrench}Seçilileri Düzelt (Tx)</button>
          <button class=""prm-sbtn primary"" onclick=""triggerVeltavexToolAction('solve.ai_qc', 'remediate_qc')"">${__prmDeckSvg.spark}Anomalileri Otomatik İyileştir (Tx)</button>
        </div>
      </div>`;
      break;

    // =========================================================================
    // 5. ROOM MATERIAL COLLECTOR
    // =========================================================================
    case ""solve.room_material_collector"":
    case ""solve.room_materials"":
      html = `
      <div class=""prm-sbox"">
        <div class=""prm-sbox-head"">
          <div class=""prm-sbox-title"">${__prmToolIconHtml(""solve.room_materials"")}Room Material Collector • Mahal Kaplama & Metraj Cetveli</div>
          <span class=""prm-sbox-badge"">Sınır Geometrisi • Kapı/Pencere Düşümlü Net Duvar, Döşeme, Tavan & Süpürgelik Metrajı</span>
        </div>
        <div class=""prm-sgrid-4"">
          <div class=""prm-sfield"">
            <label>Mahal Kapsamı (Scope)</label>
            <select data-prm-key=""scope"" onchange=""__prmSyncRmAliases()"">
              <option value=""all"" selected>Tüm Projedeki Mahaller</option>
              <option value=""by_level"">Seçili Katlardaki Mahaller</option>
              <option value=""selected"">Tabloda Seçili Mahaller</option>
            </select>
            <input type=""hidden"" data-prm-key=""mode"" value=""all"">
          </div>
          <div class=""prm-sfield"">
            <label>Varsayılan Kat Yüksekliği (mm)</label>
            <input type=""number"" data-prm-key=""default_height_mm"" value=""3000"" step=""100"">
          </div>
          <div class=""prm-sfield"">
            <label>Süpürgelik Yüksekliği (mm)</label>
            <input type=""number"" data-prm-key=""skirting_height_mm"" value=""100"" step=""10"">
          </div>
          <div class=""prm-sfield"">
            <label>Özet Yazılacak Mahal Parametresi</label>
            <select data-prm-key=""target_param"">${buildOpts(roomParams, ""Comments"")}</select>
          </div>
        </div>
        <div class=""prm-sfield"" style=""margin-bottom:10px;"">
          <label>Kat Filtresi (Çoklu Seçim) — <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('level_ids',true)"">Tümünü Seç</a> / <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('level_ids',false)"">Temizle</a></label>
          <div class=""prm-ChecklistBox"">${buildMultiCheckboxes(""level_ids"", levels)}</div>
        </div>
        <div class=""prm-schecks"">
          <input type=""hidden"" data-prm-key=""include_materials"" value=""true"">
          <input type=""hidden"" data-prm-key=""include_volume"" value=""true"">
          <input type=""hidden"" data-prm-key=""include_area"" value=""true"">
          <input type=""hidden"" data-prm-key=""include_elements"" value=""true"">
          <input type=""hidden"" data-prm-key=""include_breakdown"" value=""true"">
          <input type=""hidden"" data-prm-key=""include_finish_schedule"" value=""true"">
          <input type=""hidden"" data-prm-key=""include_skirting"" value=""true"">
          <label><input type=""checkbox"" data-prm-key=""mat"" checked onchange=""__prmSyncRmAliases()""> Kaplama Malzemeleri (Döşeme/Duvar/Tavan)</label>
          <label><input type=""checkbox"" data-prm-key=""area"" checked onchange=""__prmSyncRmAliases()""> Alan (m²) & Çevre (m)</label>
          <label><input type=""checkbox"" data-prm-key=""vol"" checked onchange=""__prmSyncRmAliases()""> Hacim (m³)</label>
          <label><input type=""checkbox"" data-prm-key=""elem"" checked onchange=""__prmSyncRmAliases()""> Eleman / Katman Ayrımı</label>
          <label><input type=""checkbox"" data-prm-key=""deduct_openings"" checked> Kapı & Pencere Boşluklarını Düş</label>
          <label><input type=""checkbox"" data-prm-key=""breakdown"" checked onchange=""__prmSyncRmAliases()""> Duvar/Döşeme/Tavan Kırılımı</label>
          <label><input type=""checkbox"" data-prm-key=""finish_schedule"" checked onchange=""__prmSyncRmAliases()""> Finish Schedule Çıktısı</label>
          <label><input type=""checkbox"" data-prm-key=""skirting"" checked onchange=""__prmSyncRmAliases()""> Süpürgelik (mtül & m²)</label>
          <label><input type=""checkbox"" data-prm-key=""write_comments""> Metraj Özetini Mahal Parametresine Yaz (Tx)</label>
        </div>
        <div class=""prm-sactions"">
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.room_materials', 'preview')"">${__prmDeckSvg.sync}Metraj Cetvelini Hesapla</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.room_materials', 'select_rooms')"">${__prmDeckSvg.scan}Mahalleri Revit'te Seç</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.room_materials', 'sectionbox')"">${__prmDeckSvg.cube}Section Box</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.room_materials', 'export_csv')"">${__prmDeckSvg.exportDoc}CSV</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.room_materials', 'export_xlsx')"">${__prmDeckSvg.exportDoc}XLSX</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.room_materials', 'export_html')"">${__prmDeckSvg.exportDoc}HTML Rapor</button>
          <button class=""prm-sbtn primary"" onclick=""triggerVeltavexToolAction('solve.room_materials', 'write_comments')"">${__prmDeckSvg.pen}Metraj Özetini Mahallere Yaz (Tx)</button>
        </div>
      </div>`;
      break;

    // =========================================================================
    // 6. ROOM PARAMETER SYNCHRONIZER
    // =========================================================================
    case ""solve.room_parameter_synchronizer"":
    case ""room_sync"":
    case ""solve.room_sync"":
      html = `
      <div class=""prm-sbox"">
        <div class=""prm-sbox-head"">
          <div class=""prm-sbox-title"">${__prmToolIconHtml(""solve.room_sync"")}Room Parameter Synchronizer • Benzer Mahaller Arası Senkronizasyon</div>
          <span class=""prm-sbox-badge"">Room-to-Room Benzerlik Eşleştirme • Salt-Okunur Duvar/Kapı/Pencere Advisor Denetimi</span>
        </div>
        <div class=""prm-sbox-note"">
          Kapsam Notu: Yazma işlemi yalnızca benzer <strong>Mahaller (Room-to-Room)</strong> arasında uygulanır. Advisor Duvar/Kapı/Pencere Yangın & Akustik kontrolü <strong>salt-okunurdur</strong> (Kapı/Pencere üzerine yazmaz).
        </div>
        <div class=""prm-sgrid-4"">
          <div class=""prm-sfield"">
            <label>Referans (Kaynak) Mahal</label>
            <select data-prm-key=""source_room"">${buildOpts([""Otomatik (Her Mahalin Kendi Verisi)""].concat(rooms), ""Otomatik (Her Mahalin Kendi Verisi)"")}</select>
          </div>
          <div class=""prm-sfield"">
            <label>Kat Filtresi (Selected Level)</label>
            <select data-prm-key=""selected_level"">${buildOpts([""Tüm Katlar""].concat(levels), ""Tüm Katlar"")}</select>
          </div>
          <div class=""prm-sfield"">
            <label>Oda Tipi / İsim Deseni</label>
            <input type=""text"" data-prm-key=""selected_room_type"" placeholder=""Örn: OFİS, WC, TOPLANTI..."">
            <input type=""hidden"" data-prm-key=""name_pattern"" value="""">
          </div>
          <div class=""prm-sfield"">
            <label>Alan Toleransı (%) & Benzerlik Eşiği</label>
            <div class=""prm-mini-row"">
              <input type=""number"" data-prm-key=""area_tolerance"" value=""25"" min=""1"" max=""100"" style=""width:48%;"" title=""Alan Toleransı (%)"">
              <input type=""number"" data-prm-key=""similarity_threshold"" value=""0.65"" min=""0.1"" max=""1"" step=""0.05"" style=""width:48%;"" title=""Benzerlik Eşiği (0..1)"">
            </div>
          </div>
        </div>
        <div class=""prm-sgrid"">
          <div class=""prm-sfield"">
            <label>Çoklu Kaynak Mahal Seçimi — <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('source_room_ids',true)"">Tümü</a> / <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('source_room_ids',false)"">Temizle</a></label>
            <div class=""prm-ChecklistBox"">${buildMultiCheckboxes(""source_room_ids"", rooms, 1)}</div>
          </div>
          <div class=""prm-sfield"">
            <label>Senkronize Edilecek Parametreler — <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('sync_params',true)"">Tümü</a> / <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('sync_params',false)"">Temizle</a></label>
            <div class=""prm-ChecklistBox"">
              ${buildMultiCheckboxes(""sync_params"", [""Floor Finish"", ""Wall Finish"", ""Ceiling Finish"", ""Base Finish"", ""Department"", ""Comments"", ""Occupancy""], 6)}
            </div>
          </div>
        </div>
        <div class=""prm-schecks"">
          <label><input type=""checkbox"" data-prm-key=""use_type_filter"" checked> Oda Tipi / Fonksiyon Eşleştir</label>
          <label><input type=""checkbox"" data-prm-key=""use_area_filter"" checked> Alan Toleransı ile Eşleştir</label>
          <label><input type=""checkbox"" data-prm-key=""use_context_filter""> Kat & Bağlam Filtresini Kullan</label>
          <label><input type=""checkbox"" data-prm-key=""use_level_filter""> Sadece Aynı Kattaki Mahalleri Eşleştir</label>
          <label><input type=""checkbox"" data-prm-key=""use_name_pattern""> İsim Desenine Göre Eşleştir</label>
          <label><input type=""checkbox"" data-prm-key=""confirm_all_targets""> İşaretli Tüm Hedefleri Onayla</label>
        </div>
        <div class=""prm-sactions"">
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.room_sync', 'find_similar')"">${__prmDeckSvg.scan}Benzer Mahalleri Önizle</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.room_sync', 'add_targets_from_selection')"">${__prmDeckSvg.check}Revit Seçiminden Ekle</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.room_sync', 'run_advisor_audit')"">${__prmDeckSvg.shield}Yangın & Akustik Advisor (Salt-Okunur)</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.room_sync', 'sectionbox')"">${__prmDeckSvg.cube}Section Box</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.room_sync', 'export_xlsx')"">${__prmDeckSvg.exportDoc}XLSX</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.room_sync', 'open_html_report')"">${__prmDeckSvg.exportDoc}HTML Rapor</button>
          <button class=""prm-sbtn primary"" onclick=""triggerVeltavexToolAction('solve.room_sync', 'run')"">${__prmDeckSvg.sync}Benzer Mahallere Senkronize Et (Tx)</button>
        </div>
      </div>`;
      break;

    // =========================================================================
    // 7. CHANGE FINISHES
    // =========================================================================
    case ""solve.change_finishes"":
      html = `
      <div class=""prm-sbox"">
        <div class=""prm-sbox-head"">
          <div class=""prm-sbox-title"">${__prmToolIconHtml(""solve.change_finishes"")}Change Finishes • Mahal Kaplama Atama & Süpürgelik Senkronizasyonu</div>
          <span class=""prm-sbox-badge"">Anahtar / Mahal Çizelgesi → Floor / Wall / Ceiling / Base (Skirting)</span>
        </div>
        <div class=""prm-sgrid-4"">
          <div class=""prm-sfield"">
            <label>Kat Filtresi</label>
            <select data-prm-key=""level_filter"">${buildOpts([""Tüm Katlar""].concat(levels), ""Tüm Katlar"")}</select>
          </div>
          <div class=""prm-sfield"">
            <label>Referans Çizelge (Schedule)</label>
            <select data-prm-key=""schedule_name"">${buildOpts(schedules, schedules[0])}</select>
          </div>
          <div class=""prm-sfield"">
            <label>Süpürgelik Parametresi (Base / Skirting)</label>
            <select data-prm-key=""base_code_param"">${buildOpts([""Base Finish""].concat(roomParams), ""Base Finish"")}</select>
          </div>
          <div class=""prm-sfield"">
            <label>Döşeme Kaplama Kodu (floor_code)</label>
            <input type=""text"" data-prm-key=""floor_code"" placeholder=""Otomatik (Seramik/Parke)"">
          </div>
        </div>
        <div class=""prm-sgrid-3"">
          <div class=""prm-sfield"">
            <label>Duvar Kaplama Kodu (wall_code)</label>
            <input type=""text"" data-prm-key=""wall_code"" placeholder=""Otomatik (Boya/Seramik)"">
          </div>
          <div class=""prm-sfield"">
            <label>Tavan Kaplama Kodu (ceiling_code)</label>
            <input type=""text"" data-prm-key=""ceiling_code"" placeholder=""Otomatik (Alçıpan Tavan)"">
          </div>
          <div class=""prm-sfield"">
            <label>Süpürgelik Kodu (base_code)</label>
            <input type=""text"" data-prm-key=""base_code"" placeholder=""Örn: SK-01 Ahşap / Seramik Süpürgelik"">
          </div>
        </div>
        <div class=""prm-schecks"">
          <label><input type=""checkbox"" data-prm-key=""apply_floors"" checked> Floor Finish Güncelle</label>
          <label><input type=""checkbox"" data-prm-key=""apply_walls"" checked> Wall Finish Güncelle</label>
          <label><input type=""checkbox"" data-prm-key=""apply_ceilings"" checked> Ceiling Finish Güncelle</label>
          <label><input type=""checkbox"" data-prm-key=""apply_base"" checked> Base / Süpürgelik Güncelle</label>
          <label><input type=""checkbox"" data-prm-key=""only_unassigned"" checked> Sadece Boş Olanları Doldur</label>
          <label><input type=""checkbox"" data-prm-key=""sync_bounding_elements"" checked> Çevreleyen Duvar Comments Yaz</label>
          <label><input type=""checkbox"" data-prm-key=""manual_mode""> Çizelgesiz Manuel Mod</label>
        </div>
        <div class=""prm-sactions"">
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.change_finishes', 'preview')"">${__prmDeckSvg.scan}Kaplama Matrisini Önizle</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.change_finishes', 'get_schedule_headers')"">${__prmDeckSvg.plan}Sütun Başlıklarını Oku</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.change_finishes', 'check_materials')"">${__prmDeckSvg.check}Tip/Malzeme Eşleştir</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.change_finishes', 'reload_rooms')"">${__prmDeckSvg.sync}Mahalleri Yenile</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.change_finishes', 'sectionbox')"">${__prmDeckSvg.cube}Section Box</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.change_finishes', 'isolate')"">${__prmDeckSvg.eye}İzole Et</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.change_finishes', 'reset_view')"">${__prmDeckSvg.undo}Görünümü Sıfırla</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.change_finishes', 'export_xlsx')"">${__prmDeckSvg.exportDoc}XLSX</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.change_finishes', 'apply_preset')"">${__prmDeckSvg.spark}Fonksiyon Ön-Ayarı Uygula (Tx)</button>
          <button class=""prm-sbtn primary"" onclick=""triggerVeltavexToolAction('solve.change_finishes', 'run')"">${__prmDeckSvg.palette}Kaplamaları Mahallere Uygula (Tx)</button>
        </div>
      </div>`;
      break;

    // =========================================================================
    // 8. FINISH BY ROOM DATA (3D FLOOR / WALL / SKIRTING / CEILING CREATOR)
    // =========================================================================
    case ""solve.finish_by_room_data"":
    case ""solve.finish_by_room"":
      html = `
      <div class=""prm-sbox"">
        <div class=""prm-sbox-head"">
          <div class=""prm-sbox-title"">${__prmToolIconHtml(""solve.finish_by_room"")}Finish By Room Data • 3B Döşeme, Duvar, Süpürgelik & Tavan Üretici</div>
          <span class=""prm-sbox-badge"">Floor.Create • Wall.Create • Skirting (Kapı Boşluk Düşümlü) • Ceiling.Create</span>
        </div>
        <div class=""prm-sgrid-4"">
          <div class=""prm-sfield"">
            <label>Kat Filtresi</label>
            <select data-prm-key=""level_filter"">${buildOpts([""Tüm Katlar""].concat(levels), ""Tüm Katlar"")}</select>
          </div>
          <div class=""prm-sfield"">
            <label>Kaplama Duvar Yüksekliği (mm)</label>
            <input type=""number"" data-prm-key=""wall_height_mm"" value=""3000"" step=""50"">
          </div>
          <div class=""prm-sfield"">
            <label>Süpürgelik Yüksekliği (mm)</label>
            <input type=""number"" data-prm-key=""skirting_height_mm"" value=""100"" step=""10"">
          </div>
          <div class=""prm-sfield"">
            <label>Asma Tavan / Döşeme Ofset (mm)</label>
            <div class=""prm-mini-row"">
              <input type=""number"" data-prm-key=""ceiling_height_mm"" value=""2700"" step=""50"" style=""width:48%;"" title=""Tavan Kotu (mm)"">
              <input type=""number"" data-prm-key=""floor_offset_mm"" value=""0"" step=""10"" style=""width:48%;"" title=""Döşeme Ofseti (mm)"">
            </div>
          </div>
        </div>
        <div class=""prm-sgrid-4"">
          <div class=""prm-sfield"">
            <label>Döşeme Parametresi (Floor)</label>
            <select data-prm-key=""floor_param"">${buildOpts(roomParams, ""Floor Finish"")}</select>
          </div>
          <div class=""prm-sfield"">
            <label>Duvar Parametresi (Wall)</label>
            <select data-prm-key=""wall_param"">${buildOpts(roomParams, ""Wall Finish"")}</select>
          </div>
          <div class=""prm-sfield"">
            <label>Süpürgelik Parametresi (Skirting)</label>
            <select data-prm-key=""skirting_param"">${buildOpts([""Base Finish""].concat(roomParams), ""Base Finish"")}</select>
          </div>
          <div class=""prm-sfield"">
            <label>Tavan Parametresi (Ceiling)</label>
            <select data-prm-key=""ceiling_param"">${buildOpts(roomParams, ""Ceiling Finish"")}</select>
          </div>
        </div>
        <div class=""prm-sgrid-4"">
          <div class=""prm-sfield"">
            <label>Döşeme Hariç Tutma Kuralları</label>
            <input type=""text"" data-prm-key=""floor_exceptions"" placeholder=""Örn: Şaft, Teras..."">
          </div>
          <div class=""prm-sfield"">
            <label>Duvar Hariç Tutma Kuralları</label>
            <input type=""text"" data-prm-key=""wall_exceptions"" placeholder=""Örn: Merdiven, Açık Balkon..."">
          </div>
          <div class=""prm-sfield"">
            <label>Süpürgelik Hariç Tutma Kuralları</label>
            <input type=""text"" data-prm-key=""skirting_exceptions"" placeholder=""Örn: Islak Hacim, Depo..."">
          </div>
          <div class=""prm-sfield"">
            <label>Tavan Hariç Tutma Kuralları</label>
            <input type=""text"" data-prm-key=""ceiling_exceptions"" placeholder=""Örn: Şaft, Galeri..."">
          </div>
        </div>
        <div class=""prm-schecks"">
          <label><input type=""checkbox"" data-prm-key=""create_floors"" checked> 3B Döşeme (Floor.Create)</label>
          <label><input type=""checkbox"" data-prm-key=""create_walls"" checked> 3B Kaplama Duvarı</label>
          <label><input type=""checkbox"" data-prm-key=""create_skirting"" checked> 3B Süpürgelik (Skirting)</label>
          <label><input type=""checkbox"" data-prm-key=""create_ceilings"" checked> 3B Asma Tavan</label>
          <label><input type=""checkbox"" data-prm-key=""join_walls"" checked> Duvarları Birleştir (JoinGeometry)</label>
          <label><input type=""checkbox"" data-prm-key=""door_threshold"" checked> Kapı Boşluğunu Süpürgelikten Düş</label>
          <label><input type=""checkbox"" data-prm-key=""cut_floor"" checked> Döşeme İç Boşluklarını Kes</label>
          <label><input type=""checkbox"" data-prm-key=""exclude_curtain_walls"" checked> Giydirme Cepheleri Hariç Tut</label>
          <label><input type=""checkbox"" data-prm-key=""exclude_columns"" checked> Kolonları Hariç Tut</label>
          <label><input type=""checkbox"" data-prm-key=""include_linked""> Link Duvar Sınırlarını Dahil Et</label>
          <label><input type=""checkbox"" data-prm-key=""skip_existing""> Mevcut Üretilenleri Atla</label>
          <label><input type=""checkbox"" data-prm-key=""update_owned""> Sahip Olunanları Güncelle</label>
        </div>
        <div class=""prm-sactions"">
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.finish_by_room', 'preview')"">${__prmDeckSvg.ruler}Sınır & Metrajı Analiz Et</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.finish_by_room', 'create_floors')"">${__prmDeckSvg.floor}Döşemeler (Tx)</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.finish_by_room', 'create_walls')"">${__prmDeckSvg.wall}Duvarlar (Tx)</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.finish_by_room', 'create_skirting')"">${__prmDeckSvg.wall}Süpürgelik (Tx)</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.finish_by_room', 'create_ceilings')"">${__prmDeckSvg.floor}Tavanlar (Tx)</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.finish_by_room', 'update_owned')"">${__prmDeckSvg.sync}Mevcutları Güncelle (Tx)</button>
          <button class=""prm-sbtn warn"" onclick=""triggerVeltavexToolAction('solve.finish_by_room', 'delete_owned')"">${__prmDeckSvg.trash}Üretilenleri Sil (Tx)</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.finish_by_room', 'sectionbox')"">${__prmDeckSvg.cube}Section Box</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.finish_by_room', 'isolate')"">${__prmDeckSvg.eye}İzole Et</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.finish_by_room', 'reset_view')"">${__prmDeckSvg.undo}Sıfırla</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.finish_by_room', 'export_xlsx')"">${__prmDeckSvg.exportDoc}XLSX</button>
          <button class=""prm-sbtn success"" onclick=""triggerVeltavexToolAction('solve.finish_by_room', 'create_all')"">${__prmDeckSvg.rocket}Tüm 3B Kaplamaları Üret (Tx)</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.finish_by_room', 'cancel_operation')"">${__prmDeckSvg.undo}İptal</button>
        </div>
      </div>`;
      break;

    // =========================================================================
    // 9. ROOM TO 3D (DIRECTSHAPE + FAMILY 3D MASS GENERATOR)
    // =========================================================================
    case ""room_to_3d"":
    case ""solve.room_to_3d"":
      html = `
      <div class=""prm-sbox"">
        <div class=""prm-sbox-head"">
          <div class=""prm-sbox-title"">${__prmToolIconHtml(""solve.room_to_3d"")}RoomTo3D • Mahal Hacimlerinden 3B Kütle (DirectShape / Family) Üretici</div>
          <span class=""prm-sbox-badge"">DirectShape & Mass Family • Boundary Solid • Departman 3B Renklendirme</span>
        </div>
        <div class=""prm-sgrid-4"">
          <div class=""prm-sfield"">
            <label>Mahal Kapsamı</label>
            <select data-prm-key=""scope"">
              <option value=""all"" selected>Tüm Mahaller</option>
              <option value=""level"">Seçili Kattaki Mahaller</option>
              <option value=""by_level"">Çoklu Kat Seçimi (by_level)</option>
              <option value=""active_view"">Aktif Görünümdeki Mahaller</option>
              <option value=""selected"">Revit / Tablo Seçili Mahaller</option>
              <option value=""manual"">Manuel Seçim (manual)</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Oluşturma Modu (Creation Mode)</label>
            <select data-prm-key=""creation_mode"">
              <option value=""direct_shape"" selected>DirectShape (Hızlı & Hafif Kütle)</option>
              <option value=""family"">FreeForm Family (.rft Şablonundan)</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Yükseklik Hesap Modu</label>
            <select data-prm-key=""height_mode"">
              <option value=""room_volume"" selected>Mahal Hacmi / Alan (Room Volume)</option>
              <option value=""boundary_solid"">Tam Kapalı Hacim (Boundary Solid)</option>
              <option value=""fixed"">Sabit Yükseklik (mm)</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Kategori / Eleman Tipi</label>
            <select data-prm-key=""element_type"">
              <option value=""mass"" selected>Mass (Kütle)</option>
              <option value=""generic"">Generic Model</option>
            </select>
          </div>
        </div>
        <div class=""prm-sgrid-4"">
          <div class=""prm-sfield"">
            <label>Kat Filtresi (level_filter / level_name)</label>
            <select data-prm-key=""level_filter"" onchange=""__prmSyncR3dLevelAlias()"">${buildOpts([""Tüm Katlar""].concat(levels), ""Tüm Katlar"")}</select>
            <input type=""hidden"" data-prm-key=""level_name"" value=""Tüm Katlar"">
          </div>
          <div class=""prm-sfield"">
            <label>3B Kütle Öneki (Prefix / view_prefix)</label>
            <input type=""text"" data-prm-key=""family_prefix"" value=""RoomShape_"" oninput=""__prmSyncMirror('family_prefix','view_prefix')"">
            <input type=""hidden"" data-prm-key=""view_prefix"" value=""RoomShape_"">
          </div>
          <div class=""prm-sfield"">
            <label>Sabit Yükseklik / Taban & Tavan Ofset (mm)</label>
            <div class=""prm-mini-row"">
              <input type=""number"" data-prm-key=""fixed_height_mm"" value=""3000"" step=""100"" style=""width:32%;"" title=""Sabit Yükseklik (mm)"">
              <input type=""number"" data-prm-key=""base_offset_mm"" value=""0"" step=""50"" style=""width:32%;"" title=""Taban Ofset (mm)"">
              <input type=""number"" data-prm-key=""top_offset_mm"" value=""0"" step=""50"" style=""width:32%;"" title=""Üst Ofset (mm)"" oninput=""__prmSyncMirror('top_offset_mm','offset_mm')"">
              <input type=""hidden"" data-prm-key=""offset_mm"" value=""0"">
            </div>
          </div>
          <div class=""prm-sfield"">
            <label>Family Şablonu (.rft)</label>
            <input type=""text"" data-prm-key=""rft_path"" placeholder=""Varsayılan Metric Mass.rft"">
            <input type=""hidden"" data-prm-key=""rft_preset"" value="""">
          </div>
        </div>
        <div class=""prm-sfield"" style=""margin-bottom:10px;"">
          <label>Çoklu Kat Seçimi (level_ids) — <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('level_ids',true)"">Tümü</a> / <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('level_ids',false)"">Temizle</a></label>
          <div class=""prm-ChecklistBox"">${buildMultiCheckboxes(""level_ids"", levels)}</div>
        </div>
        <div class=""prm-schecks"">
          <label><input type=""checkbox"" data-prm-key=""use_calculated_solid"" checked> Kapalı Hacim Geometrisini Kullan</label>
          <label><input type=""checkbox"" data-prm-key=""overwrite_existing"" checked> Mevcut Kütleleri Güncelle</label>
          <label><input type=""checkbox"" data-prm-key=""confirm_overwrite""> Çakışma Üzerine Yazmayı Onayla</label>
          <label><input type=""checkbox"" data-prm-key=""copy_name"" checked> Room Name Kopyala</label>
          <label><input type=""checkbox"" data-prm-key=""copy_number"" checked> Room Number Kopyala</label>
          <label><input type=""checkbox"" data-prm-key=""copy_department"" checked> Department Kopyala</label>
          <label><input type=""checkbox"" data-prm-key=""copy_level""> Level Kopyala</label>
          <label><input type=""checkbox"" data-prm-key=""copy_area""> Area Kopyala</label>
          <label><input type=""checkbox"" data-prm-key=""copy_volume""> Volume Kopyala</label>
          <label><input type=""checkbox"" data-prm-key=""auto_create_3d_view""> Otomatik 3B Görünüm Oluştur</label>
          <label><input type=""checkbox"" data-prm-key=""apply_view_colors""> Departman Bazlı 3B Renklendirme Uygula</label>
        </div>
        <div class=""prm-sactions"">
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.room_to_3d', 'preview_rooms')"">${__prmDeckSvg.scan}3B Hacimleri Önizle</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.room_to_3d', 'check_conflicts')"">${__prmDeckSvg.shield}Çakışma Tara</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.room_to_3d', 'reset_rft_default')"">${__prmDeckSvg.undo}.rft Sıfırla</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.room_to_3d', 'export_csv')"">${__prmDeckSvg.exportDoc}CSV</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.room_to_3d', 'export_xlsx')"">${__prmDeckSvg.exportDoc}XLSX</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.room_to_3d', 'open_html_report')"">${__prmDeckSvg.exportDoc}HTML Rapor</button>
          <button class=""prm-sbtn primary"" onclick=""triggerVeltavexToolAction('solve.room_to_3d', 'create_views')"">${__prmDeckSvg.cube}3B Kütleleri Oluştur (Tx)</button>
        </div>
      </div>`;
      break;

    // =========================================================================
    // 10. 3D ROOM NAME
    // =========================================================================
    case ""solve.room_3d_name"":
      html = `
      <div class=""prm-sbox"">
        <div class=""prm-sbox-head"">
          <div class=""prm-sbox-title"">${__prmToolIconHtml(""solve.room_3d_name"")}3D Room Name • 3B Görünüşlerde Mahal Etiketi & Konum Üretici</div>
          <span class=""prm-sbox-badge"">LocationPoint / Centroid • Z-Stagger • Harf Formatı • Yetim Etiket Temizliği</span>
        </div>
        <div class=""prm-sgrid-4"">
          <div class=""prm-sfield"">
            <label>Kapsam</label>
            <select data-prm-key=""scope"" onchange=""__prmSyncMirror('scope','scope_mode')"">
              <option value=""all"" selected>Tüm Geçerli Mahaller</option>
              <option value=""by_level"">Seçili Katlardaki Mahaller</option>
              <option value=""selected"">Tabloda / Revit'te Seçili Mahaller</option>
            </select>
            <input type=""hidden"" data-prm-key=""scope_mode"" value=""all"">
          </div>
          <div class=""prm-sfield"">
            <label>Yerleşim Modu (Placement)</label>
            <select data-prm-key=""placement_mode"">
              <option value=""interior_point"" selected>İç Nokta (Interior Point + Z-Stagger)</option>
              <option value=""centroid"">Poligon Ağırlık Merkezi (Centroid)</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Düşey Z-Ofseti (mm)</label>
            <input type=""number"" data-prm-key=""z_offset_mm"" value=""1200"" step=""100"">
          </div>
          <div class=""prm-sfield"">
            <label>3B Etiket Family Şeması</label>
            <input type=""text"" data-prm-key=""family_name"" value=""3B-Oda Etiketi"">
          </div>
        </div>
        <div class=""prm-sgrid-3"">
          <div class=""prm-sfield"">
            <label>Yazı Boyutu (mm)</label>
            <input type=""number"" data-prm-key=""text_size_mm"" value=""250"" min=""50"" max=""2000"" step=""25"">
          </div>
          <div class=""prm-sfield"">
            <label>Döndürme Açısı (Deg)</label>
            <input type=""number"" data-prm-key=""rotation_deg"" value=""0"" min=""-180"" max=""180"" step=""15"">
          </div>
          <div class=""prm-sfield"">
            <label>Metin Biçimi (Text Case)</label>
            <select data-prm-key=""text_case"">
              <option value=""preserve"" selected>Orijinali Koru</option>
              <option value=""upper"">TÜMÜ BÜYÜK HARF (TR)</option>
              <option value=""title"">Baş Harfler Büyük</option>
            </select>
          </div>
        </div>
        <div class=""prm-sfield"" style=""margin-bottom:10px;"">
          <label>Kat Filtresi (Çoklu Seçim) — <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('level_ids',true)"">Tümü</a> / <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('level_ids',false)"">Temizle</a></label>
          <div class=""prm-ChecklistBox"">${buildMultiCheckboxes(""level_ids"", levels)}</div>
        </div>
        <div class=""prm-schecks"">
          <label><input type=""checkbox"" data-prm-key=""include_name"" checked> Mahal Adı</label>
          <label><input type=""checkbox"" data-prm-key=""include_number"" checked> Mahal Numarası</label>
          <label><input type=""checkbox"" data-prm-key=""include_area"" checked> Net Alan (m²)</label>
          <label><input type=""checkbox"" data-prm-key=""include_volume""> Hacim (m³)</label>
          <label><input type=""checkbox"" data-prm-key=""include_department""> Departman</label>
          <label><input type=""checkbox"" data-prm-key=""update_existing"" checked> Mevcut 3B Etiketleri Güncelle</label>
          <label><input type=""checkbox"" data-prm-key=""delete_orphans""> Yetim Etiketleri Temizle</label>
        </div>
        <div class=""prm-sactions"">
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.room_3d_name', 'check_scope')"">${__prmDeckSvg.scan}3B Etiket Konumlarını Denetle</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.room_3d_name', 'load_family')"">${__prmDeckSvg.puzzle}3B-Oda Etiketi Yükle</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.room_3d_name', 'select_labels')"">${__prmDeckSvg.scan}Etiketleri Seç</button>
          <button class=""prm-sbtn warn"" onclick=""triggerVeltavexToolAction('solve.room_3d_name', 'delete_labels')"">${__prmDeckSvg.trash}Etiketleri Sil (Tx)</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.room_3d_name', 'sectionbox')"">${__prmDeckSvg.cube}Section Box</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.room_3d_name', 'export_csv')"">${__prmDeckSvg.exportDoc}CSV</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.room_3d_name', 'export_xlsx')"">${__prmDeckSvg.exportDoc}XLSX</button>
          <button class=""prm-sbtn primary"" onclick=""triggerVeltavexToolAction('solve.room_3d_name', 'run')"">${__prmDeckSvg.tag}3B Mahal Etiketlerini Oluştur / Güncelle (Tx)</button>
        </div>
      </div>`;
      break;

    // =========================================================================
    // 11. WALL AREA CALCULATOR
    // =========================================================================
    case ""solve.wall_area_calculator"":
    case ""solve.wall_area"":
      html = `
      <div class=""prm-sbox"">
        <div class=""prm-sbox-head"">
          <div class=""prm-sbox-title"">${__prmToolIconHtml(""solve.wall_area"")}Wall Area Calculator • Net / Cut / Brüt Duvar Metrajı & Tuğla/Harç Analizi</div>
          <span class=""prm-sbox-badge"">SubTransaction Insert Probe • Çift Yüz Boya/Sıva • Duvar Tipi Arama & Parametre Yazımı</span>
        </div>
        <div class=""prm-sgrid-4"">
          <div class=""prm-sfield"">
            <label>Kapsam (Scope)</label>
            <select data-prm-key=""scope_mode"">
              <option value=""all"" selected>Tüm Proje</option>
              <option value=""active_view"">Aktif Görünüm</option>
              <option value=""level"">Seçili Kat (level_filter)</option>
              <option value=""selected"">Seçili Duvarlar</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Kat Filtresi</label>
            <select data-prm-key=""level_filter"">${buildOpts([""Tüm Katlar""].concat(levels), ""Tüm Katlar"")}</select>
          </div>
          <div class=""prm-sfield"">
            <label>Hesaplanacak Metraj Türü</label>
            <select data-prm-key=""metric_mode"">
              <option value=""net"" selected>Net Alan (Boşluklar Düşülmüş)</option>
              <option value=""double_face"">Çift Yüz Sıva/Boya Alanı (2x Net)</option>
              <option value=""gross"">Brüt Alan (Uzunluk x Yükseklik)</option>
              <option value=""cut"">Kesim / Boşluk Alanı (Cut Probe)</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Gösterim Birimi (display_unit)</label>
            <select data-prm-key=""display_unit"">
              <option value=""auto"" selected>Otomatik (Proje Birimi)</option>
              <option value=""m2"">Metrekare (m²)</option>
              <option value=""ft2"">Square Feet (ft²)</option>
              <option value=""in2"">Square Inches (in²)</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Hedef Duvar Parametresi</label>
            <select data-prm-key=""target_param"">${buildOpts(wallParams, ""Comments"")}</select>
          </div>
        </div>
        <div class=""prm-sgrid-4"">
          <div class=""prm-sfield"">
            <label>Duvar Tipi Arama (type_filter)</label>
            <input type=""text"" data-prm-key=""type_filter"" placeholder=""Örn: Tuğla, Alçıpan, 20 cm..."">
          </div>
          <div class=""prm-sfield"">
            <label>Tuğla Uzunluğu (mm)</label>
            <input type=""number"" data-prm-key=""brick_len_mm"" value=""190"" min=""50"" step=""10"">
          </div>
          <div class=""prm-sfield"">
            <label>Tuğla Yüksekliği (mm)</label>
            <input type=""number"" data-prm-key=""brick_height_mm"" value=""190"" min=""30"" step=""10"">
          </div>
          <div class=""prm-sfield"">
            <label>Harç Derz Kalınlığı (mm)</label>
            <input type=""number"" data-prm-key=""mortar_mm"" value=""10"" min=""0"" max=""50"" step=""1"">
          </div>
        </div>
        <div class=""prm-schecks"">
          <label><input type=""checkbox"" data-prm-key=""deduct_openings"" checked> Kapı & Pencere Boşluklarını Düş</label>
          <label><input type=""checkbox"" data-prm-key=""only_openings""> Yalnızca Boşluklu Duvarlar</label>
          <label><input type=""checkbox"" data-prm-key=""exclude_curtain"" checked> Giydirme Cepheleri Hariç Tut</label>
          <label><input type=""checkbox"" data-prm-key=""include_stacked"" checked> Katmanlı Duvarları (Stacked) Dahil Et</label>
          <label><input type=""checkbox"" data-prm-key=""exact_probe"" checked> Rollback Exact Probe Kullan</label>
          <label><input type=""checkbox"" data-prm-key=""write_param""> Hesaplanan Alanı Duvar Parametresine Yaz (Tx)</label>
        </div>
        <div class=""prm-sactions"">
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.wall_area', 'recalc')"">${__prmDeckSvg.ruler}Duvar Alanlarını Hesapla</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.wall_area', 'refresh_parameters')"">${__prmDeckSvg.sync}Parametreleri Yenile</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.wall_area', 'export_csv')"">${__prmDeckSvg.exportDoc}CSV</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.wall_area', 'export_excel')"">${__prmDeckSvg.exportDoc}XLSX</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.wall_area', 'export_html')"">${__prmDeckSvg.exportDoc}HTML</button>
          <button class=""prm-sbtn primary"" onclick=""triggerVeltavexToolAction('solve.wall_area', 'write_comments')"">${__prmDeckSvg.pen}Alan Metrajını Duvarlara Yaz (Tx)</button>
        </div>
      </div>`;
      break;

    // =========================================================================
    // 12. WALL ELEVATIONS (5-WAY CROP & ELEVATION MARKER ENGINE)
    // =========================================================================
    case ""solve.wall_elevations"":
      html = `
      <div class=""prm-sbox"">
        <div class=""prm-sbox-head"">
          <div class=""prm-sbox-title"">${__prmToolIconHtml(""solve.wall_elevations"")}Wall Elevations • 5-Yönlü Kamera & Crop Offset İç Cephe Üretici</div>
          <span class=""prm-sbox-badge"">4 Kapsam • Asimetrik Crop Payları • Hariç Tutma Kuralı • Pafta Yerleşimi</span>
        </div>
        <div class=""prm-sgrid-4"">
          <div class=""prm-sfield"">
            <label>Kapsam (Scope)</label>
            <select data-prm-key=""scope"">
              <option value=""all"" selected>Aktif Görünüm Duvarları (all)</option>
              <option value=""project"">Tüm Proje Duvarları (project)</option>
              <option value=""selected"">Seçili Duvarlar (selected)</option>
              <option value=""rooms"">Oda N/S/E/W İç Cepheleri (rooms)</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Cephe Görünüş Tipi</label>
            <select data-prm-key=""elevation_type"">${buildOpts(elevTypes, elevTypes[0])}</select>
          </div>
          <div class=""prm-sfield"">
            <label>Görünüm Şablonu (View Template)</label>
            <select data-prm-key=""view_template"">${buildOpts([""Şablon Yok""].concat(templates), ""Şablon Yok"")}</select>
          </div>
          <div class=""prm-sfield"">
            <label>İsimlendirme Şablonu</label>
            <input type=""text"" data-prm-key=""naming_template"" value=""{Mark}_{Room}_{Direction}"">
          </div>
        </div>
        <div class=""prm-sgrid-4"">
          <div class=""prm-sfield"">
            <label>Kamera Duvar Ofseti (mm)</label>
            <input type=""number"" data-prm-key=""wall_off_mm"" value=""-400"" step=""50"">
          </div>
          <div class=""prm-sfield"">
            <label>Sol / Sağ Crop (side_off_mm)</label>
            <div class=""prm-mini-row"">
              <input type=""number"" data-prm-key=""left_offset_mm"" value=""200"" step=""50"" style=""width:48%;"" title=""Sol Crop (mm)"">
              <input type=""number"" data-prm-key=""right_offset_mm"" value=""200"" step=""50"" style=""width:48%;"" title=""Sağ Crop (mm)"">
            </div>
            <input type=""hidden"" data-prm-key=""side_off_mm"" value=""200"">
          </div>
          <div class=""prm-sfield"">
            <label>Üst / Alt Crop (vert_off_mm)</label>
            <div class=""prm-mini-row"">
              <input type=""number"" data-prm-key=""top_offset_mm"" value=""200"" step=""50"" style=""width:48%;"" title=""Üst Crop (mm)"">
              <input type=""number"" data-prm-key=""bottom_offset_mm"" value=""200"" step=""50"" style=""width:48%;"" title=""Alt Crop (mm)"">
            </div>
            <input type=""hidden"" data-prm-key=""vert_off_mm"" value=""200"">
          </div>
          <div class=""prm-sfield"">
            <label>Pafta Öneki / Ölçek / Başlangıç No</label>
            <div class=""prm-mini-row"">
              <input type=""text"" data-prm-key=""sheet_prefix"" value=""IC-"" style=""width:34%;"" title=""Pafta Öneki"">
              <select data-prm-key=""sheet_scale"" style=""width:34%;"" title=""Pafta Ölçeği"">
                <option value=""20"">1:20</option>
                <option value=""25"">1:25</option>
                <option value=""50"" selected>1:50</option>
                <option value=""75"">1:75</option>
                <option value=""100"">1:100</option>
              </select>
              <input type=""number"" data-prm-key=""sheet_start_number"" value=""1"" min=""1"" step=""1"" style=""width:30%;"" title=""Başlangıç Pafta No"">
            </div>
          </div>
        </div>
        <div class=""prm-sgrid-3"">
          <div class=""prm-sfield"">
            <label>Hariç Tutulacak Parametre</label>
            <select data-prm-key=""exclude_param"">${buildOpts([""(Yok)""].concat(wallParams), ""(Yok)"")}</select>
          </div>
          <div class=""prm-sfield"">
            <label>Eşleşme Kuralı</label>
            <select data-prm-key=""exclude_match"">
              <option value=""contains"" selected>İçerir (contains)</option>
              <option value=""equals"">Eşittir (equals)</option>
              <option value=""starts_with"">İle Başlar (starts_with)</option>
              <option value=""ends_with"">İle Biter (ends_with)</option>
              <option value=""not_contains"">İçermez (not_contains)</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Hariç Tutma Değeri</label>
            <input type=""text"" data-prm-key=""exclude_val"" placeholder=""Örn: ŞAFT, TEMP"">
          </div>
        </div>
        <div class=""prm-sgrid"">
          <div class=""prm-sfield"">
            <label>Kat Filtresi (Çoklu Seçim) — <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('levels',true)"">Tümü</a> / <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('levels',false)"">Temizle</a></label>
            <div class=""prm-ChecklistBox"">${buildMultiCheckboxes(""levels"", levels)}</div>
          </div>
          <div class=""prm-sfield"">
            <label>Duvar Tipleri Filtresi — <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('wall_types',true)"">Tümü</a> / <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('wall_types',false)"">Temizle</a></label>
            <div class=""prm-ChecklistBox"">${buildMultiCheckboxes(""wall_types"", wallTypes)}</div>
          </div>
        </div>
        <div class=""prm-schecks"">
          <label><input type=""checkbox"" data-prm-key=""skip_exist"" checked> Mevcut İç Cepheleri Atla</label>
          <label><input type=""checkbox"" data-prm-key=""update_owned""> Mevcut Üretilenleri Güncelle</label>
          <label><input type=""checkbox"" data-prm-key=""exclude_curtain"" checked> Curtain Wall Duvarlarını Atla</label>
          <label><input type=""checkbox"" data-prm-key=""place_on_sheet""> Paftaya Yerleştir (Sheet)</label>
        </div>
        <div class=""prm-sactions"">
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.wall_elevations', 'preview_elevations')"">${__prmDeckSvg.scan}İç Cephe Planını Önizle</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.wall_elevations', 'preview_bounds')"">${__prmDeckSvg.eye}Rollback Sınır Önizleme</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.wall_elevations', 'backfill_marks')"">${__prmDeckSvg.hash}Eksik Mark Doldur (Tx)</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.wall_elevations', 'select_ready')"">${__prmDeckSvg.check}Hazırları Seç</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.wall_elevations', 'export_csv')"">${__prmDeckSvg.exportDoc}CSV</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.wall_elevations', 'export_excel')"">${__prmDeckSvg.exportDoc}XLSX</button>
          <button class=""prm-sbtn primary"" onclick=""triggerVeltavexToolAction('solve.wall_elevations', 'create_elevations')"">${__prmDeckSvg.frame}İç Cephe Görünüşlerini Oluştur (Tx)</button>
        </div>
      </div>`;
      break;

    // =========================================================================
    // 13. WALL MARK TO (TRANSFER + SEQUENTIAL WALL NUMBERING)
    // =========================================================================
    case ""solve.wall_mark_to"":
    case ""solve.wall_mark"":
      html = `
      <div class=""prm-sbox"">
        <div class=""prm-sbox-head"">
          <div class=""prm-sbox-title"">${__prmToolIconHtml(""solve.wall_mark"")}Wall Mark To • Duvar → Kapı/Pencere Aktarım & Sıralı Pozlandırma</div>
          <span class=""prm-sbox-badge"">Transfer Modu • Sıralı Numaralandırma • Reviewed-Preview Güvenlik Kapısı</span>
        </div>
        <div class=""prm-sgrid-3"">
          <div class=""prm-sfield"">
            <label>Çalışma Modu (operation_mode)</label>
            <select data-prm-key=""operation_mode"">
              <option value=""transfer"" selected>Host → Hosted Parametre Aktarımı (Transfer)</option>
              <option value=""sequential"">Duvar Mark / Type Mark Sıralı Pozlandırma</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Kaynak Düzeyi (source_scope)</label>
            <select data-prm-key=""source_scope"">
              <option value=""wall"" selected>Duvar Örneği (Instance)</option>
              <option value=""wall_type"">Duvar Tipi (WallType)</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Sıralı Poz Önek / Başlangıç / Basamak</label>
            <div class=""prm-mini-row"">
              <input type=""text"" data-prm-key=""seq_prefix"" value=""W-"" style=""width:32%;"" title=""Önek"">
              <input type=""number"" data-prm-key=""seq_start"" value=""1"" min=""0"" style=""width:32%;"" title=""Başlangıç"">
              <input type=""number"" data-prm-key=""seq_pad"" value=""2"" min=""1"" max=""5"" style=""width:32%;"" title=""Basamak"">
            </div>
          </div>
        </div>
        <div class=""prm-sgrid-4"">
          <div class=""prm-sfield"">
            <label>Kaynak Duvar Parametresi</label>
            <select data-prm-key=""source_param"">${buildOpts([""Mark"", ""Type Mark""].concat(wallParams), ""Mark"")}</select>
          </div>
          <div class=""prm-sfield"">
            <label>Hedef Kapı/Pencere Parametresi</label>
            <select data-prm-key=""target_param"">${buildOpts(hostedParams, ""Mark"")}</select>
          </div>
          <div class=""prm-sfield"">
            <label>Yazım Modu</label>
            <select data-prm-key=""write_mode"">
              <option value=""overwrite"" selected>Üzerine Yaz (Overwrite)</option>
              <option value=""empty_only"">Sadece Boş Olanlara Yaz</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Sıralama Soneki (Suffix)</label>
            <select data-prm-key=""suffix_pattern"">
              <option value=""-{NUMBER}"" selected>Sayısal (-01, -02)</option>
              <option value=""-{LETTER}"">Harf (-A, -B, -C)</option>
              <option value=""none"">Sonek Yok (Birebir Aktar)</option>
            </select>
          </div>
        </div>
        <div class=""prm-sfield"" style=""margin-bottom:10px;"">
          <label>Hedef Kapı / Pencere Tipleri — <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('hosted_types',true)"">Tümü</a> / <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('hosted_types',false)"">Temizle</a></label>
          <div class=""prm-ChecklistBox"">${buildMultiCheckboxes(""hosted_types"", hostedTypes)}</div>
        </div>
        <div class=""prm-sactions"">
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.wall_mark', 'preview')"">${__prmDeckSvg.scan}Eşleşmeyi Önizle (Review)</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.wall_mark', 'studio_preview')"">${__prmDeckSvg.eye}Studio Önizleme Kilidini Aç</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.wall_mark', 'export_csv')"">${__prmDeckSvg.exportDoc}CSV</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.wall_mark', 'export_excel')"">${__prmDeckSvg.exportDoc}XLSX</button>
          <button class=""prm-sbtn primary"" onclick=""triggerVeltavexToolAction('solve.wall_mark', 'run')"">${__prmDeckSvg.hash}Duvar Pozlarını Aktar / Numarala (Tx)</button>
        </div>
      </div>`;
      break;

    // =========================================================================
    // 14. WALL OPENING BY ELEMENTS (HOST + LINK MEP, SLEEVE/NATIVE, BCF 2.1)
    // =========================================================================
    case ""solve.wall_opening_by_elements"":
    case ""solve.wall_openings"":
      html = `
      <div class=""prm-sbox"">
        <div class=""prm-sbox-head"">
          <div class=""prm-sbox-title"">${__prmToolIconHtml(""solve.wall_openings"")}Wall Opening By Elements • MEP & Kiriş Rezervasyon Motoru</div>
          <span class=""prm-sbox-badge"">Host + Link MEP • Sleeve RFA / Native Opening • 4-Yön Pay • BWK & BCF 2.1</span>
        </div>
        <div class=""prm-sgrid-4"">
          <div class=""prm-sfield"">
            <label>Üst / Alt Boşluk Payı (mm)</label>
            <div class=""prm-mini-row"">
              <input type=""number"" data-prm-key=""clearance_top_mm"" value=""25"" step=""5"" style=""width:48%;"" title=""Üst Pay (mm)"">
              <input type=""number"" data-prm-key=""clearance_bottom_mm"" value=""25"" step=""5"" style=""width:48%;"" title=""Alt Pay (mm)"">
            </div>
          </div>
          <div class=""prm-sfield"">
            <label>Sol / Sağ Boşluk Payı (mm)</label>
            <div class=""prm-mini-row"">
              <input type=""number"" data-prm-key=""clearance_left_mm"" value=""25"" step=""5"" style=""width:48%;"" title=""Sol Pay (mm)"">
              <input type=""number"" data-prm-key=""clearance_right_mm"" value=""25"" step=""5"" style=""width:48%;"" title=""Sağ Pay (mm)"">
            </div>
          </div>
          <div class=""prm-sfield"">
            <label>Min Boyut / Yuvarlama / Paket</label>
            <div class=""prm-mini-row"">
              <input type=""number"" data-prm-key=""min_size_mm"" value=""50"" step=""10"" style=""width:32%;"" title=""Min Boyut (mm)"">
              <input type=""number"" data-prm-key=""round_up_mm"" value=""10"" step=""5"" style=""width:32%;"" title=""Yuvarlama (mm)"">
              <input type=""number"" data-prm-key=""batch_size"" value=""50"" min=""1"" max=""500"" style=""width:32%;"" title=""Batch Size"">
            </div>
          </div>
          <div class=""prm-sfield"">
            <label>Boşluk Yöntemi & Hızlı Pay (<span id=""prmOpeningSvgLabel"">Pay: +25 mm</span>)</label>
            <div class=""prm-mini-row"">
              <select data-prm-key=""opening_method"" style=""flex:1;"">
                <option value=""Family"" selected>Sleeve RFA (B3060)</option>
                <option value=""Native"">Native Rectangular Opening</option>
              </select>
              <button type=""button"" class=""prm-pill-btn"" onclick=""__prmApplyOpeningPreset(10)"">+10</button>
              <button type=""button"" class=""prm-pill-btn"" onclick=""__prmApplyOpeningPreset(20)"">+20</button>
              <button type=""button"" class=""prm-pill-btn"" onclick=""__prmApplyOpeningPreset(25)"">+25</button>
              <button type=""button"" class=""prm-pill-btn"" onclick=""__prmApplyOpeningPreset(50)"">+50</button>
            </div>
          </div>
        </div>
        <div class=""prm-sgrid-3"">
          <div class=""prm-sfield"">
            <label>Revit Link Modelleri — <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('links',true)"">Tümü</a> / <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('links',false)"">Temizle</a></label>
            <div class=""prm-ChecklistBox"">${buildMultiCheckboxes(""links"", links)}</div>
          </div>
          <div class=""prm-sfield"">
            <label>MEP & Taşıyıcı Geçiş Kategorileri — <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('mep_categories',true)"">Tümü</a> / <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('mep_categories',false)"">Temizle</a></label>
            <div class=""prm-ChecklistBox"">
              ${buildMultiCheckboxes(""mep_categories"", [""Pipes (Borular)"", ""Ducts (Kanallar)"", ""Cable Trays (Kablo Tavaları)"", ""Conduits (Boru Hatları)"", ""Duct Accessories (Kanal Aksesuarları)"", ""Structural Framing (Kiriş / Çerçeve)""], 4)}
            </div>
          </div>
          <div class=""prm-sfield"">
            <label>Duvar Tipleri Filtresi — <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('selected_wall_types',true)"">Tümü</a> / <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('selected_wall_types',false)"">Temizle</a></label>
            <div class=""prm-ChecklistBox"">${buildMultiCheckboxes(""selected_wall_types"", wallTypes)}</div>
          </div>
        </div>
        <div class=""prm-schecks"">
          <label><input type=""checkbox"" data-prm-key=""include_host_mep"" checked> Aktif Model MEP Elemanlarını Dahil Et (Host MEP)</label>
          <label><input type=""checkbox"" data-prm-key=""skip_curtain"" checked> Giydirme Cepheleri Atla</label>
          <label><input type=""checkbox"" data-prm-key=""skip_structural""> Taşıyıcı Perdeleri Atla</label>
          <label><input type=""checkbox"" data-prm-key=""only_structural""> Sadece Taşıyıcı Duvarlar</label>
          <label><input type=""checkbox"" data-prm-key=""only_exterior""> Sadece Dış Duvarlar</label>
          <label><input type=""checkbox"" data-prm-key=""only_interior""> Sadece İç Duvarlar</label>
          <label><input type=""checkbox"" data-prm-key=""limit_to_active_view""> Aktif Görünüm ile Sınırla</label>
          <label><input type=""checkbox"" data-prm-key=""skip_existing"" checked> Mevcut Rezervasyonları Atla</label>
          <label><input type=""checkbox"" data-prm-key=""merge_clusters"" checked> Yakın Geçişleri Birleştir</label>
        </div>
        <div class=""prm-sactions"">
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.wall_openings', 'preview_openings')"">${__prmDeckSvg.scan}MEP Kesişimlerini Analiz Et</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.wall_openings', 'audit_penetrations')"">${__prmDeckSvg.shield}Risk & Yangın Analizi</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.wall_openings', 'stamp_bwk')"">${__prmDeckSvg.tag}BWK Damgala (Tx)</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.wall_openings', 'export_csv')"">${__prmDeckSvg.exportDoc}CSV</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.wall_openings', 'export_excel')"">${__prmDeckSvg.exportDoc}XLSX</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.wall_openings', 'export_bcf')"">${__prmDeckSvg.exportDoc}BCF 2.1</button>
          <button class=""prm-sbtn primary"" onclick=""triggerVeltavexToolAction('solve.wall_openings', 'create_openings')"">${__prmDeckSvg.hole}Duvar Rezervasyon Boşluklarını Aç (Tx)</button>
        </div>
      </div>`;
      break;

    // =========================================================================
    // 15. UNDERLAY VIEW PREP
    // =========================================================================
    case ""solve.underlay_view_prep"":
    case ""solve.underlay_prep"":
      html = `
      <div class=""prm-sbox"">
        <div class=""prm-sbox-head"">
          <div class=""prm-sbox-title"">${__prmToolIconHtml(""solve.underlay_prep"")}Underlay View Prep • Altlık Temizleme & Çalışma Görünümü Kopyalayıcı</div>
          <span class=""prm-sbox-badge"">VIEW_UNDERLAY_BOTTOM_ID • View.Duplicate • Önek/Sonek & Crop Kontrolü</span>
        </div>
        <div class=""prm-sgrid-4"">
          <div class=""prm-sfield"">
            <label>İşlem Modu</label>
            <select data-prm-key=""action_mode"">
              <option value=""clear"" selected>Mevcut Görünümlerde Altlığı Kapat</option>
              <option value=""duplicate"">Temiz Çalışma Kopyası Oluştur</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Görünüm Kapsamı</label>
            <select data-prm-key=""view_scope"">
              <option value=""all_plans"" selected>Tüm Kat & Tavan Planları</option>
              <option value=""only_active_underlay"">Sadece Altlığı Açık Olanlar</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Önek / Başlangıç İndeksi</label>
            <div class=""prm-mini-row"">
              <input type=""text"" data-prm-key=""working_prefix"" placeholder=""Önek (ops.)"" style=""width:60%;"">
              <input type=""number"" data-prm-key=""start_index"" value=""1"" min=""0"" style=""width:36%;"" title=""Başlangıç İndeksi"">
            </div>
          </div>
          <div class=""prm-sfield"">
            <label>Kopya Görünüm Soneki</label>
            <input type=""text"" data-prm-key=""working_suffix"" value="" - Working (No Underlay)"">
          </div>
        </div>
        <div class=""prm-sfield"" style=""margin-bottom:10px;"">
          <label>Hedef Plan Görünümleri — <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('views',true)"">Tümü</a> / <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('views',false)"">Temizle</a></label>
          <div class=""prm-ChecklistBox"">${buildMultiCheckboxes(""views"", views)}</div>
        </div>
        <div class=""prm-schecks"">
          <label><input type=""checkbox"" data-prm-key=""detach_templates""> Kilitli Şablonu Ayır (Detach View Template)</label>
          <label><input type=""checkbox"" data-prm-key=""duplicate_with_detailing"" checked> Detaylandırma ile Kopyala (WithDetailing)</label>
          <label><input type=""checkbox"" data-prm-key=""enable_crop_view"" checked> Crop View Etkinleştir</label>
          <label><input type=""checkbox"" data-prm-key=""disable_crop_visible""> Crop Region Visible Gizle</label>
          <label><input type=""checkbox"" data-prm-key=""annotation_crop""> Annotation Crop Etkinleştir</label>
          <label><input type=""checkbox"" data-prm-key=""skip_sheeted""> Paftaya Yerleşmiş Planları Atla</label>
          <label><input type=""checkbox"" data-prm-key=""include_wall_counts"" checked> Duvar Sayımını Rapora Ekle</label>
        </div>
        <div class=""prm-sactions"">
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.underlay_prep', 'audit')"">${__prmDeckSvg.scan}Plan Altlıklarını Denetle</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.underlay_prep', 'refresh')"">${__prmDeckSvg.sync}Yenile</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.underlay_prep', 'apply_crop_options')"">${__prmDeckSvg.frame}Sadece Crop Ayarlarını Uygula (Tx)</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.underlay_prep', 'export_csv')"">${__prmDeckSvg.exportDoc}CSV</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.underlay_prep', 'export_xlsx')"">${__prmDeckSvg.exportDoc}XLSX</button>
          <button class=""prm-sbtn primary"" onclick=""triggerVeltavexToolAction('solve.underlay_prep', 'apply')"">${__prmDeckSvg.spark}Altlıkları Temizle / Kopya Oluştur (Tx)</button>
        </div>
      </div>`;
      break;

    // =========================================================================
    // 16. REMOVE CATEGORIES (5 TABS, 5 SCOPES, ROLE PRESETS, JSON PROFILES)
    // =========================================================================
    case ""solve.remove_categories"":
      html = `
      <div class=""prm-sbox"">
        <div class=""prm-sbox-head"">
          <div class=""prm-sbox-title"">${__prmToolIconHtml(""solve.remove_categories"")}RemoveCategories • Görünüş & Şablonlarda Toplu Kategori Gizleme</div>
          <span class=""prm-sbox-badge"">5 Kategori Sekmesi • 5 Hedef Kapsam • Rol Ön-Ayarları • Profil Kaydı & Undo/Redo</span>
        </div>
        <div class=""prm-mini-row"" style=""margin-bottom:10px;"">
          <button type=""button"" class=""prm-pill-btn"" onclick=""__prmFilterRemoveCatTab('all')"">Tümü (4 Grup)</button>
          <button type=""button"" class=""prm-pill-btn"" onclick=""__prmFilterRemoveCatTab('model')"">Model</button>
          <button type=""button"" class=""prm-pill-btn"" onclick=""__prmFilterRemoveCatTab('annotation')"">Annotation</button>
          <button type=""button"" class=""prm-pill-btn"" onclick=""__prmFilterRemoveCatTab('analytical')"">Analytical</button>
          <button type=""button"" class=""prm-pill-btn"" onclick=""__prmFilterRemoveCatTab('imports')"">Imports / CAD</button>
          <input type=""hidden"" data-prm-key=""category_tab"" value=""all"">
        </div>
        <div class=""prm-sgrid-4"">
          <div class=""prm-sfield"">
            <label>Görünürlük İşlemi</label>
            <select data-prm-key=""visibility_mode"">
              <option value=""hide"" selected>Seçili Kategorileri Gizle (Hide)</option>
              <option value=""unhide"">Seçili Kategorileri Göster (Unhide)</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Hedef Kapsam (5 Scope)</label>
            <select data-prm-key=""target_scope"">
              <option value=""views_and_templates"" selected>Seçili Görünümler ve Şablonlar</option>
              <option value=""templates"">Sadece View Template'ler</option>
              <option value=""views"">Sadece Çalışma Görünümleri</option>
              <option value=""active_view"">Sadece Aktif Görünüm</option>
              <option value=""active_template"">Aktif Görünümün Şablonu</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Rol Bazlı Hızlı Ön-Ayar</label>
            <select data-prm-key=""role_preset"" onchange=""__prmApplyRemoveRolePreset(this.value)"">
              <option value=""none"" selected>Özel Seçim</option>
              <option value=""clutter_clean"">Görünüm Kalabalık Temizliği (Clutter Clean)</option>
              <option value=""arch_permit"">Mimari Ruhsat / Teslim (Arch Permit)</option>
              <option value=""str_analysis"">Statik Analiz Temizliği (Structural)</option>
              <option value=""mep_clash"">MEP Koordinasyon Görünümü</option>
              <option value=""fire_egress"">Yangın & Tahliye Planı</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Kategori Hızlı Arama</label>
            <input type=""text"" placeholder=""Kategori filtrele..."" oninput=""filterMultiCheckboxes(this, 'prmCatListBox')"">
          </div>
        </div>
        <div class=""prm-sgrid"">
          <div class=""prm-sfield"">
            <label>Kategoriler — <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('categories',true)"">Tümü</a> / <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('categories',false)"">Temizle</a></label>
            <div class=""prm-ChecklistBox"" id=""prmCatListBox"">${buildMultiCheckboxes(""categories"", categories, 4)}</div>
          </div>
          <div class=""prm-sfield"">
            <label>Hedef Şablon & Görünümler — <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('target_views',true)"">Tümü</a> / <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('target_views',false)"">Temizle</a></label>
            <div class=""prm-ChecklistBox"">${buildMultiCheckboxes(""target_views"", templates.concat(views), 5)}</div>
          </div>
        </div>
        <div class=""prm-sgrid"">
          <div class=""prm-sfield"">
            <label>Yeni JSON Profil Adı</label>
            <input type=""text"" data-prm-key=""profile_name"" placeholder=""Örn: Mimari_1_50_Temiz"">
          </div>
          <div class=""prm-sfield"">
            <label>Kayıtlı JSON Profil Seç / Yükle / Sil</label>
            <div class=""prm-mini-row"">
              <input type=""text"" data-prm-key=""selected_profile"" placeholder=""Profil adı..."" style=""flex:1;"">
              <button type=""button"" class=""prm-pill-btn"" onclick=""triggerVeltavexToolAction('solve.remove_categories', 'save_profile')"">Kaydet</button>
              <button type=""button"" class=""prm-pill-btn"" onclick=""triggerVeltavexToolAction('solve.remove_categories', 'load_profile')"">Yükle</button>
              <button type=""button"" class=""prm-pill-btn"" onclick=""triggerVeltavexToolAction('solve.remove_categories', 'delete_profile')"">Sil</button>
            </div>
          </div>
        </div>
        <div class=""prm-schecks"">
          <label><input type=""checkbox"" data-prm-key=""target_active_template""> Kilitliyse Aktif Şablonu Güncelle</label>
          <label><input type=""checkbox"" data-prm-key=""preset_imports"" checked> CAD İthalatlarını (Imports) Gizle</label>
          <label><input type=""checkbox"" data-prm-key=""preset_analytical"" checked> Analitik Elemanları Gizle</label>
          <label><input type=""checkbox"" data-prm-key=""preset_mep""> MEP Kategorilerini Gizle</label>
        </div>
        <div class=""prm-sactions"">
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.remove_categories', 'audit')"">${__prmDeckSvg.scan}Durumu Tara</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.remove_categories', 'studio_preview')"">${__prmDeckSvg.eye}Gizleme Önizlemesi</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.remove_categories', 'undo')"">${__prmDeckSvg.undo}Geri Al</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.remove_categories', 'redo')"">${__prmDeckSvg.sync}Yinele</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.remove_categories', 'export_csv')"">${__prmDeckSvg.exportDoc}CSV</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.remove_categories', 'export_xlsx')"">${__prmDeckSvg.exportDoc}XLSX</button>
          <button class=""prm-sbtn primary"" onclick=""triggerVeltavexToolAction('solve.remove_categories', 'apply')"">${__prmDeckSvg.clean}Kategori Görünürlüğünü Uygula (Tx)</button>
        </div>
      </div>`;
      break;

    // =========================================================================
    // 17. VIEWPORT LINER
    // =========================================================================
    case ""solve.viewport_line"":
    case ""solve.viewport_liner"":
      html = `
      <div class=""prm-sbox"">
        <div class=""prm-sbox-head"">
          <div class=""prm-sbox-title"">${__prmToolIconHtml(""solve.viewport_liner"")}Viewport Line • Crop Sınır Çizgisi Stili &amp; Pafta Hizalama Yöneticisi</div>
          <span class=""prm-sbox-badge"">Crop Sınır Çizgisi (Desen, Kalınlık, Renk) • Sapma Toleransı • Pafta Izgarası</span>
        </div>
        <div class=""prm-sgrid-4"">
          <div class=""prm-sfield"">
            <label>Kapsam</label>
            <select data-prm-key=""scope"">
              <option value=""active_sheet"" selected>Aktif Pafta (Active Sheet)</option>
              <option value=""all_sheets"">Tüm Paftalar (All Sheets)</option>
              <option value=""selected"">Tabloda Seçili Paftalar</option>
              <option value=""all_viewports"">Tüm Viewport'lar (all_viewports)</option>
              <option value=""selected_viewports"">Seçili Viewport'lar</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Hizalama Modu (align_mode)</label>
            <select data-prm-key=""align_mode"">
              <option value=""center"" selected>Merkeze Hizala (Center)</option>
              <option value=""horizontal"">Yatay Hizala (Horizontal)</option>
              <option value=""vertical"">Dikey Hizala (Vertical)</option>
              <option value=""grid_snap"">Pafta Izgarasına Oturt (Grid Snap)</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Izgara & Sapma Toleransı (mm)</label>
            <div class=""prm-mini-row"">
              <select data-prm-key=""snap_mm"" style=""width:54%;"">
                <option value=""5"" selected>5 mm Izgara</option>
                <option value=""10"">10 mm Izgara</option>
                <option value=""1"">1 mm Hassas</option>
              </select>
              <input type=""number"" data-prm-key=""drift_tolerance_mm"" value=""2.0"" step=""0.5"" min=""0.1"" style=""width:42%;"" title=""Sapma Toleransı (mm)"">
            </div>
          </div>
          <div class=""prm-sfield"">
            <label>Çizgi Stili, Kalınlık & Renk (<span id=""prmVlColorLabel"">#1763AB</span>)</label>
            <div class=""prm-mini-row"">
              <select data-prm-key=""line_pattern"" style=""width:40%;"">
                <option value=""Solid"" selected>Solid</option>
                <option value=""Dash"">Dash</option>
                <option value=""Center"">Center</option>
                <option value=""Hidden"">Hidden</option>
              </select>
              <input type=""number"" data-prm-key=""line_weight"" value=""3"" min=""1"" max=""16"" style=""width:22%;"" title=""Kalınlık (1-16)"">
              <input type=""color"" id=""prm-vl-color-picker"" data-prm-key=""line_color"" value=""#1763AB"" onchange=""__prmSetVlColorPreset(this.value)"" style=""width:32px;height:30px;padding:1px;"">
            </div>
          </div>
        </div>
        <div class=""prm-schecks"">
          <span>Hızlı Renk:</span>
          <button type=""button"" class=""prm-swatch"" style=""background:#1763AB;"" title=""Cobalt #1763AB"" onclick=""__prmSetVlColorPreset('#1763AB')""></button>
          <button type=""button"" class=""prm-swatch"" style=""background:#DC2626;"" title=""Kırmızı #DC2626"" onclick=""__prmSetVlColorPreset('#DC2626')""></button>
          <button type=""button"" class=""prm-swatch"" style=""background:#059669;"" title=""Yeşil #059669"" onclick=""__prmSetVlColorPreset('#059669')""></button>
          <button type=""button"" class=""prm-swatch"" style=""background:#0F172A;"" title=""Antrasit #0F172A"" onclick=""__prmSetVlColorPreset('#0F172A')""></button>
        </div>
        <div class=""prm-sactions"">
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.viewport_liner', 'audit_sheets')"">${__prmDeckSvg.scan}Pafta Yerleşimlerini Denetle</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.viewport_liner', 'select_flagged')"">${__prmDeckSvg.check}Kaymış Viewport'ları Seç</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.viewport_liner', 'align_drift')"">${__prmDeckSvg.ruler}Viewport Merkezlerini Izgaraya Hizala (Tx)</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.viewport_liner', 'export_csv')"">${__prmDeckSvg.exportDoc}CSV</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.viewport_liner', 'export_xlsx')"">${__prmDeckSvg.exportDoc}XLSX</button>
          <button class=""prm-sbtn primary"" onclick=""triggerVeltavexToolAction('solve.viewport_liner', 'apply_lines')"">${__prmDeckSvg.ruler}Crop Sınır Çizgilerini Uygula (Tx)</button>
        </div>
      </div>`;
      break;

    // =========================================================================
    // 17B. SHEET & ROOM BOOK AUTOPILOT
    // =========================================================================
    case ""solve.room_book_autopilot"":
    case ""solve.sheet_room_book"":
    case ""solve.room_book"":
      html = `
      <div class=""prm-sbox"">
        <div class=""prm-sbox-head"">
          <div class=""prm-sbox-title"">${__prmToolIconHtml(""solve.room_book"")}Sheet &amp; Room Book Autopilot • Mahal Föyü &amp; İç Cephe Pafta Otomasyonu</div>
          <span class=""prm-sbox-badge"">Plan/RCP Callout • 4-Yön (N/E/S/W) İç Cephe • Auto-Fit Ölçek • Atomik TransactionGroup</span>
        </div>
        <div class=""prm-sgrid-4"">
          <div class=""prm-sfield"">
            <label>Mahal Kapsamı (Scope)</label>
            <select data-prm-key=""scope"">
              <option value=""all_rooms"" selected>Tüm Mahaller (All Rooms)</option>
              <option value=""wet_areas_only"">Sadece Islak Hacimler (WC / Banyo / Mutfak)</option>
              <option value=""selected_rooms"">Tabloda / Revit'te Seçili Mahaller</option>
              <option value=""by_level"">Seçili Katlardaki Mahaller</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Antet (TitleBlock)</label>
            <select data-prm-key=""titleblock"">${buildOpts(titleBlocks, titleBlocks[0])}</select>
          </div>
          <div class=""prm-sfield"">
            <label>Görünüm Ölçeği &amp; Pafta Öneki</label>
            <div class=""prm-mini-row"">
              <select data-prm-key=""scale"" style=""width:54%;"" title=""Görünüm Ölçeği"">
                <option value=""20"">1:20</option>
                <option value=""25"">1:25</option>
                <option value=""50"" selected>1:50</option>
                <option value=""100"">1:100</option>
              </select>
              <input type=""text"" data-prm-key=""sheet_prefix"" value=""RB-"" style=""width:42%;"" title=""Pafta Numara Öneki"">
            </div>
          </div>
          <div class=""prm-sfield"">
            <label>Kırpma Payı (crop_margin_mm)</label>
            <input type=""number"" data-prm-key=""crop_margin_mm"" value=""250"" min=""50"" max=""2000"" step=""25"">
          </div>
        </div>
        <div class=""prm-sgrid-3"">
          <div class=""prm-sfield"">
            <label>Plan Callout Şablonu</label>
            <select data-prm-key=""plan_template"">
              <option value="""" selected>Şablon Yok (Varsayılan)</option>
              ${templates.map(v => `<option value=""${esc(v)}"">${esc(v)}</option>`).join("""")}
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Tavan (RCP) Callout Şablonu</label>
            <select data-prm-key=""ceiling_template"">
              <option value="""" selected>Şablon Yok (Varsayılan)</option>
              ${templates.map(v => `<option value=""${esc(v)}"">${esc(v)}</option>`).join("""")}
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>İç Cephe (Elevation) Şablonu</label>
            <select data-prm-key=""elevation_template"">
              <option value="""" selected>Şablon Yok (Varsayılan)</option>
              ${templates.map(v => `<option value=""${esc(v)}"">${esc(v)}</option>`).join("""")}
            </select>
          </div>
        </div>
        <div class=""prm-sfield"" style=""margin-bottom:10px;"">
          <label>Kat Filtresi (Çoklu Seçim) — <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('levels',true)"">Tümü</a> / <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('levels',false)"">Temizle</a></label>
          <div class=""prm-ChecklistBox"">${buildMultiCheckboxes(""levels"", levels)}</div>
        </div>
        <div class=""prm-schecks"">
          <label><input type=""checkbox"" data-prm-key=""create_floor_callout"" checked> Plan Callout Üret</label>
          <label><input type=""checkbox"" data-prm-key=""create_ceiling_callout"" checked> Tavan (RCP) Callout Üret</label>
          <label><input type=""checkbox"" data-prm-key=""create_elevations"" checked> 4-Yön İç Cephe (N/E/S/W)</label>
          <label><input type=""checkbox"" data-prm-key=""clear_underlay"" checked> Altlıkları (Underlay) Temizle</label>
          <label><input type=""checkbox"" data-prm-key=""include_summary_note"" checked> Mahal Kaplama Özet Notu Ekle</label>
          <label><input type=""checkbox"" data-prm-key=""tr_upper"" checked> Türkçe Büyük Harf (İ/I)</label>
          <label><input type=""checkbox"" data-prm-key=""auto_fit_scale""> Otomatik Ölçek Sığdır (Auto-Fit)</label>
          <label><input type=""checkbox"" data-prm-key=""skip_existing_sheets"" checked> Mevcut Pafta Numarasını Atla</label>
        </div>
        <div class=""prm-sactions"">
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.room_book', 'audit')"">${__prmDeckSvg.scan}Mahal &amp; Pafta Planını Önizle</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.room_book', 'export_csv')"">${__prmDeckSvg.exportDoc}CSV</button>
          <button class=""prm-sbtn primary"" onclick=""triggerVeltavexToolAction('solve.room_book', 'create_room_book')"">${__prmDeckSvg.plan}Mahal Föyü Paftalarını Üret (Tx)</button>
        </div>
      </div>`;
      break;

    // =========================================================================
    // 17C. LOGO TO VECTOR (VTRACER 1.0 MIT -> FILLEDREGION / GENERIC ANNOTATION)
    // =========================================================================
    case ""solve.logo2vector"":
    case ""solve.sheet_logo_to_vector"":
    case ""solve.logo_to_vector"":
      html = `
      <div class=""prm-sbox"">
        <div class=""prm-sbox-head"">
          <div class=""prm-sbox-title"">${__prmToolIconHtml(""solve.logo_to_vector"")}Logo To Vector • Raster Logo Vektörleştirme Motoru</div>
          <span class=""prm-sbox-badge"">VTracer 1.0 MIT • PNG/JPG/BMP/TIFF • FilledRegion &amp; Annotation (.rfa)</span>
        </div>
        <div class=""prm-sgrid-3"">
          <div class=""prm-sfield"">
            <label>Kaynak Modu</label>
            <select data-prm-key=""source_mode"">
              <option value=""scan"" selected>Pafta &amp; Antet (.rfa) Tara</option>
              <option value=""selected"">Aktif Seçili Imaj</option>
              <option value=""file"">Dış Dosya (Studio UI)</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>VTracer Ön-Ayarı</label>
            <select data-prm-key=""preset"">
              <option value=""logo"" selected>Logo Dengeli (8 Renk)</option>
              <option value=""clean_flat"">Keskin Düz Renk (6 Renk)</option>
              <option value=""detailed"">Yüksek Detay (16 Renk)</option>
              <option value=""monochrome"">Siyah-Beyaz (Cutout)</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Revit Çıktı Modu</label>
            <select data-prm-key=""output_mode"">
              <option value=""filled_regions"" selected>FilledRegion Grubu</option>
              <option value=""generic_annotation"">Generic Annotation (.rfa)</option>
            </select>
          </div>
        </div>
        <div class=""prm-sactions"">
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.logo_to_vector', 'scan')"">${__prmDeckSvg.scan}Pafta &amp; Antet İmajlarını Tara</button>
          <button class=""prm-sbtn primary"" onclick=""triggerVeltavexToolAction('solve.logo_to_vector', 'open_studio')"">${__prmDeckSvg.frame}VTracer Stüdyosunu Aç</button>
        </div>
      </div>`;
      break;

    // =========================================================================
    // 18. AUTO DIMENSION (4-TAB ALGORITHMIC + 6 PRESETS + OWNED + GEMINI AI)
    // =========================================================================
    case ""solve.annotation"":
    case ""solve.auto_dimension"":
      html = `
      <div class=""prm-sbox"">
        <div class=""prm-sbox-head"">
          <div class=""prm-sbox-title"">${__prmToolIconHtml(""solve.auto_dimension"")}Annotation (Auto Dimension) • Otomatik Ölçülendirme & AI Motoru</div>
          <span class=""prm-sbox-badge"">6 Mimari Ön-Ayar (0..5) • Paper/Surface/RoomClear • Owned Takibi • Gemini AI</span>
        </div>
        <div class=""prm-tabbar"">
          <button type=""button"" class=""prm-tabbtn active"" id=""prm-adim-btn-1"" onclick=""__prmSwitchAutoDimTab(1)"">1. Algoritmik Zincir Modu</button>
          <button type=""button"" class=""prm-tabbtn"" id=""prm-adim-btn-2"" onclick=""__prmSwitchAutoDimTab(2)"">2. 6 Ön-Ayar & Katmanlar</button>
          <button type=""button"" class=""prm-tabbtn"" id=""prm-adim-btn-3"" onclick=""__prmSwitchAutoDimTab(3)"">3. Üretilenleri Yönet & Kalite</button>
          <button type=""button"" class=""prm-tabbtn"" id=""prm-adim-btn-4"" onclick=""__prmSwitchAutoDimTab(4)"">4. Gemini AI Komut</button>
        </div>

        <div id=""prm-adim-tab-1"">
          <div class=""prm-sgrid-4"">
            <div class=""prm-sfield"">
              <label>Hedef Kat Planı</label>
              <select data-prm-key=""target_view"">${buildOpts([""Aktif Kat Planı""].concat(views), ""Aktif Kat Planı"")}</select>
            </div>
            <div class=""prm-sfield"">
              <label>Ölçü Stili (Dimension Type)</label>
              <select data-prm-key=""dim_type"">${buildOpts(dimTypes, dimTypes[0])}</select>
            </div>
            <div class=""prm-sfield"">
              <label>Duvar Referans Yüzeyi</label>
              <select data-prm-key=""wall_ref"">
                <option value=""Internal"" selected>İç / Dış Yüzey (Faces)</option>
                <option value=""Center"">Duvar Aksı (Centerline)</option>
              </select>
            </div>
            <div class=""prm-sfield"">
              <label>Zincir Ofset Mesafesi (mm)</label>
              <input type=""number"" data-prm-key=""offset_mm"" value=""600"" step=""50"">
            </div>
          </div>
          <div class=""prm-sgrid-3"">
            <div class=""prm-sfield"">
              <label>Kağıt Zincir Aralığı (paper_spacing_mm)</label>
              <input type=""number"" data-prm-key=""paper_spacing_mm"" value=""6.5"" step=""0.5"" min=""2"" max=""20"">
            </div>
            <div class=""prm-sfield"">
              <label>Yüzey Toleransı (surface_tolerance_mm)</label>
              <input type=""number"" data-prm-key=""surface_tolerance_mm"" value=""20"" step=""5"" min=""1"">
            </div>
            <div class=""prm-sfield"">
              <label>Mahal Net Payı (room_clear_mm)</label>
              <input type=""number"" data-prm-key=""room_clear_mm"" value=""150"" step=""25"" min=""0"">
            </div>
          </div>
          <div class=""prm-sgrid"">
            <div class=""prm-sfield"">
              <label>Ölçülendirilecek Kat Planları — <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('views',true)"">Tümü</a> / <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('views',false)"">Temizle</a></label>
              <div class=""prm-ChecklistBox"">${buildMultiCheckboxes(""views"", views, 2)}</div>
            </div>
            <div class=""prm-sfield"">
              <label>Ölçülendirilecek Duvar Tipleri — <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('wall_types',true)"">Tümü</a> / <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('wall_types',false)"">Temizle</a></label>
              <div class=""prm-ChecklistBox"">${buildMultiCheckboxes(""wall_types"", wallTypes)}</div>
            </div>
          </div>
        </div>

        <div id=""prm-adim-tab-2"" hidden>
          <div class=""prm-mini-row"" style=""margin-bottom:10px;"">
            <button type=""button"" class=""prm-pill-btn"" onclick=""__prmApplyAutoDimPreset('overview')"">${__prmDeckSvg.plan}0. Genel / 1:50 Özet</button>
            <button type=""button"" class=""prm-pill-btn"" onclick=""__prmApplyAutoDimPreset('construction')"">${__prmDeckSvg.wall}1. Yapım / Ruhsat</button>
            <button type=""button"" class=""prm-pill-btn"" onclick=""__prmApplyAutoDimPreset('full_plan')"">${__prmDeckSvg.plan}2. Tam Uygulama Planı</button>
            <button type=""button"" class=""prm-pill-btn"" onclick=""__prmApplyAutoDimPreset('exterior_overall')"">${__prmDeckSvg.wall}3. Dış Cephe</button>
            <button type=""button"" class=""prm-pill-btn"" onclick=""__prmApplyAutoDimPreset('interior_openings')"">${__prmDeckSvg.door}4. İç Mahal & Boşluk</button>
            <button type=""button"" class=""prm-pill-btn"" onclick=""__prmApplyAutoDimPreset('axes_bays')"">${__prmDeckSvg.hash}5. Akslar</button>
          </div>
          <div class=""prm-ChecklistBox"">
            <label><input type=""checkbox"" data-prm-multi=""layers"" value=""ext_overall"" checked> 1. Dış Cephe Toplam Ölçü</label>
            <label><input type=""checkbox"" data-prm-multi=""layers"" value=""grids"" checked> 2. Aks Arası Ölçü (Grids)</label>
            <label><input type=""checkbox"" data-prm-multi=""layers"" value=""ext_openings"" checked> 3. Dış Cephe Boşluk/Kapı-Pencere</label>
            <label><input type=""checkbox"" data-prm-multi=""layers"" value=""ext_walls"" checked> 4. Dış Duvar Parçaları</label>
            <label><input type=""checkbox"" data-prm-multi=""layers"" value=""int_rooms"" checked> 5. İç Mahal Net Ölçü</label>
            <label><input type=""checkbox"" data-prm-multi=""layers"" value=""int_openings"" checked> 6. İç Kapı & Boşluk Ölçüsü</label>
            <label><input type=""checkbox"" data-prm-multi=""layers"" value=""int_walls"" checked> 7. İç Duvar Kalınlık Zinciri</label>
          </div>
        </div>

        <div id=""prm-adim-tab-3"" hidden>
          <div class=""prm-schecks"">
            <span>Bu araç tarafından üretilen ölçü zincirlerini denetleyebilir, son çalıştırmayı (run) veya tümünü geri alabilirsiniz.</span>
          </div>
          <div class=""prm-mini-row"">
            <button type=""button"" class=""prm-pill-btn"" onclick=""triggerVeltavexToolAction('solve.auto_dimension', 'inspect_owned')"">${__prmDeckSvg.scan}Üretilenleri İncele</button>
            <button type=""button"" class=""prm-pill-btn"" onclick=""triggerVeltavexToolAction('solve.auto_dimension', 'select_owned')"">${__prmDeckSvg.check}Üretilenleri Seç</button>
            <button type=""button"" class=""prm-pill-btn"" onclick=""triggerVeltavexToolAction('solve.auto_dimension', 'style_spacing')"">${__prmDeckSvg.ruler}Önerilen Kağıt Aralığı</button>
            <button type=""button"" class=""prm-pill-btn"" onclick=""triggerVeltavexToolAction('solve.auto_dimension', 'audit_drawing')"">${__prmDeckSvg.shield}Çizim Kalite Denetimi</button>
            <button type=""button"" class=""prm-pill-btn"" onclick=""triggerVeltavexToolAction('solve.auto_dimension', 'fix_text')"">${__prmDeckSvg.text}Metin Çakışmasını Düzelt (Tx)</button>
            <button type=""button"" class=""prm-pill-btn"" onclick=""triggerVeltavexToolAction('solve.auto_dimension', 'delete_latest_run')"">${__prmDeckSvg.undo}Son Run'ı Sil (Tx)</button>
          </div>
        </div>

        <div id=""prm-adim-tab-4"" hidden>
          <div class=""prm-sfield"">
            <label>Gemini AI Doğal Dil Ölçülendirme Talimatı</label>
            <textarea data-prm-key=""ai_instruction"" placeholder=""Örn: Zemin kat koridor ve ıslak hacim kapı akslarını 1:50 okunabilirliğinde zincirle...""></textarea>
          </div>
        </div>

        <div class=""prm-sactions"">
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.auto_dimension', 'check_scope')"">${__prmDeckSvg.scan}Zincir Referanslarını Analiz Et</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.auto_dimension', 'review_details')"">${__prmDeckSvg.eye}Çakışma / Detay İncele</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.auto_dimension', 'export_csv')"">${__prmDeckSvg.exportDoc}CSV</button>
          <button class=""prm-sbtn warn"" onclick=""triggerVeltavexToolAction('solve.auto_dimension', 'delete_owned')"">${__prmDeckSvg.trash}Üretilen Ölçüleri Temizle (Tx)</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.auto_dimension', 'full_plan')"">${__prmDeckSvg.plan}Tam Plan (Tx)</button>
          <button class=""prm-sbtn primary"" onclick=""triggerVeltavexToolAction('solve.auto_dimension', 'run')"">${__prmDeckSvg.ruler}Otomatik Ölçü Zincirlerini Oluştur (Tx)</button>
        </div>
      </div>`;
      break;

    // =========================================================================
    // 19. DIMENSION INSPECTOR (ALL 6 SCOPES + ZERO OFF MODULUS)
    // =========================================================================
    case ""solve.dimension_inspector"":
      html = `
      <div class=""prm-sbox"">
        <div class=""prm-sbox-head"">
          <div class=""prm-sbox-title"">${__prmToolIconHtml(""solve.dimension_inspector"")}Dimension Inspector • 6 Kapsamlı Ölçü & Referans Denetçisi</div>
          <span class=""prm-sbox-badge"">6 Kapsam • ValueOverride • Modülerlik (0=Kapalı) • Otomatik Basamaklandırma (Stagger)</span>
        </div>
        <div class=""prm-sgrid-3"">
          <div class=""prm-sfield"">
            <label>Denetim Filtresi (6 Kapsam)</label>
            <select data-prm-key=""scope_mode"">
              <option value=""all"" selected>1. Tüm Ölçü ve Duvar Referans Bulguları (all)</option>
              <option value=""overrides"">2. Manuel Metinle Ezilmiş (Value Override)</option>
              <option value=""readability"">3. Dar / Okunabilirlik Riski (&lt; Eşik mm)</option>
              <option value=""unsnapped"">4. Modüler Olmayan Küsuratlı Ölçüler</option>
              <option value=""action"">5. Doğrudan Aksiyon Gerektiren Bulgular (action)</option>
              <option value=""wall_refs"">6. Duvar Bitiş Referans Kontrolleri (wall_refs)</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Modüler Kontrol Hassasiyeti</label>
            <select data-prm-key=""modular_snap_mm"">
              <option value=""0"">Kapalı (Modüler Denetimi Atla / Off)</option>
              <option value=""1"">1 mm Hassasiyet</option>
              <option value=""5"" selected>5 mm Modülerlik (0.5 cm)</option>
              <option value=""10"">10 mm Modülerlik (1.0 cm)</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Dar Segment Eşiği (mm)</label>
            <input type=""number"" data-prm-key=""short_limit_mm"" value=""250"" step=""25"">
          </div>
        </div>
        <div class=""prm-schecks"">
          <label><input type=""checkbox"" data-prm-key=""flag_overrides"" checked> Value Override (Manuel Metin) Tespit Et</label>
          <label><input type=""checkbox"" data-prm-key=""flag_unsnapped"" checked> Küsuratlı Ölçüleri Raporla</label>
          <label><input type=""checkbox"" data-prm-key=""enable_leader"" checked> Dar Ölçülerde Leader Çizgisini Aç</label>
        </div>
        <div class=""prm-sactions"">
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.dimension_inspector', 'refresh')"">${__prmDeckSvg.scan}Ölçüleri Yeniden Denetle</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.dimension_inspector', 'select_flagged')"">${__prmDeckSvg.check}İşaretlileri Seç</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.dimension_inspector', 'isolate')"">${__prmDeckSvg.eye}İzole Et</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.dimension_inspector', 'reset_isolation')"">${__prmDeckSvg.undo}İzolasyonu Sıfırla</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.dimension_inspector', 'apply')"">${__prmDeckSvg.ruler}Leader / Auto-Stagger Uygula (Tx)</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.dimension_inspector', 'export_csv')"">${__prmDeckSvg.exportDoc}CSV</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.dimension_inspector', 'export_xlsx')"">${__prmDeckSvg.exportDoc}XLSX</button>
          <button class=""prm-sbtn primary"" onclick=""triggerVeltavexToolAction('solve.dimension_inspector', 'reset_overrides')"">${__prmDeckSvg.clean}Manuel Ezilmiş (Value Override) Metinleri Sıfırla (Tx)</button>
        </div>
      </div>`;
      break;

    // =========================================================================
    // 20. LINE LENGTH CALCULATOR
    // =========================================================================
    case ""solve.line_lengths"":
    case ""solve.line_length"":
      html = `
      <div class=""prm-sbox"">
        <div class=""prm-sbox-head"">
          <div class=""prm-sbox-title"">${__prmToolIconHtml(""solve.line_length"")}LineLength • Çizgi Stili, Zincir & Kat Bazlı Uzunluk Metrajı</div>
          <span class=""prm-sbox-badge"">Detail/Model Curve • T-Junction • Min Uzunluk & Tolerans • Rulo (50m+%5) Metraj</span>
        </div>
        <div class=""prm-sgrid-4"">
          <div class=""prm-sfield"">
            <label>Kapsam</label>
            <select data-prm-key=""scope"">
              <option value=""project"" selected>Tüm Proje (Entire Project)</option>
              <option value=""selected_view"">Seçili / Aktif Görünüm</option>
              <option value=""selected"">Seçili Çizgiler (selected)</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Görünüm Seçimi</label>
            <select data-prm-key=""target_view"">${buildOpts([""Tüm Görünümler""].concat(views), ""Tüm Görünümler"")}</select>
          </div>
          <div class=""prm-sfield"">
            <label>Gruplama Modu</label>
            <select data-prm-key=""group_mode"">
              <option value=""style_only"" selected>Çizgi Stiline Göre (Line Style BOQ)</option>
              <option value=""chain"">Uç-Uca Bağlı Zincirlere Göre</option>
              <option value=""style_level"">Stil + Görünüm/Kat Bazında</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Raporlama Birimi (m / cm / mm / ft)</label>
            <select data-prm-key=""unit"">
              <option value=""m"" selected>Metre (m)</option>
              <option value=""cm"">Santimetre (cm)</option>
              <option value=""mm"">Milimetre (mm)</option>
              <option value=""ft"">Feet (ft)</option>
              <option value=""project"">Proje Birimi (project)</option>
            </select>
          </div>
        </div>
        <div class=""prm-sgrid-2"" style=""display:grid;grid-template-columns:repeat(auto-fit,minmax(175px,1fr));gap:10px;margin-bottom:10px;"">
          <div class=""prm-sfield"">
            <label>Uç-Uca Birleştirme Toleransı (mm)</label>
            <input type=""number"" data-prm-key=""tolerance_mm"" value=""5"" min=""0"" step=""1"">
          </div>
          <div class=""prm-sfield"">
            <label>Minimum Çizgi Uzunluğu Eşiği (mm)</label>
            <input type=""number"" data-prm-key=""min_length_mm"" value=""0"" min=""0"" step=""10"">
          </div>
        </div>
        <div class=""prm-sgrid"">
          <div class=""prm-sfield"">
            <label>Çizgi Stilleri Filtresi — <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('line_styles',true)"">Tümü</a> / <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('line_styles',false)"">Temizle</a></label>
            <div class=""prm-ChecklistBox"">${buildMultiCheckboxes(""line_styles"", lineStyles)}</div>
          </div>
          <div class=""prm-sfield"">
            <label>Kat Filtresi (level_ids) — <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('level_ids',true)"">Tümü</a> / <a href=""javascript:void(0)"" onclick=""setAllMultiCheckboxes('level_ids',false)"">Temizle</a></label>
            <div class=""prm-ChecklistBox"">${buildMultiCheckboxes(""level_ids"", levels)}</div>
          </div>
        </div>
        <div class=""prm-schecks"">
          <label><input type=""checkbox"" data-prm-key=""all_styles"" checked> Tüm Stilleri Dahil Et</label>
          <label><input type=""checkbox"" data-prm-key=""filter_levels""> Katlara Göre Filtrele</label>
          <label><input type=""checkbox"" data-prm-key=""include_unassigned"" checked> Kattan Bağımsızları Dahil Et</label>
          <label><input type=""checkbox"" data-prm-key=""include_detail"" checked> Detail Lines Dahil Et</label>
          <label><input type=""checkbox"" data-prm-key=""include_model"" checked> Model Lines Dahil Et</label>
          <label><input type=""checkbox"" data-prm-key=""include_t_junctions"" checked> T-Junction Bağlantılarını Grupla</label>
        </div>
        <div class=""prm-sactions"">
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.line_length', 'select_style')"">${__prmDeckSvg.check}Stile Göre Seç</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.line_length', 'export_csv')"">${__prmDeckSvg.exportDoc}CSV</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.line_length', 'export_excel')"">${__prmDeckSvg.exportDoc}XLSX</button>
          <button class=""prm-sbtn primary"" onclick=""triggerVeltavexToolAction('solve.line_length', 'run')"">${__prmDeckSvg.ruler}Çizgi Uzunluk Metrajını Hesapla</button>
        </div>
      </div>`;
      break;

    // =========================================================================
    // 21. CAPITALIZER (ALL 13 CASE MODES + 19-CAT AUDIT SCOPE + LIVE PREVIEW)
    // =========================================================================
    case ""capitalizer_project"":
    case ""solve.capitalizer"":
      html = `
      <div class=""prm-sbox"">
        <div class=""prm-sbox-head"">
          <div class=""prm-sbox-title"">${__prmToolIconHtml(""solve.capitalizer"")}Capitalizer • 13 Modlu Türkçe (İ/I/Ş/Ğ/Ü/Ö/Ç) Metin & Proje Denetçisi</div>
          <span class=""prm-sbox-badge"">13 Harf Modu • FormattedText & Rich-Text • 19 Kategorili Proje Denetimi</span>
        </div>
        <div class=""prm-sgrid-4"">
          <div class=""prm-sfield"">
            <label>Harf Dönüşüm Modu (13 Format)</label>
            <select data-prm-key=""mode"" onchange=""__prmCapTransformJs()"">
              <option value=""all_caps"" selected>1. BÜYÜK HARF (ALL CAPS - TR)</option>
              <option value=""lowercase"">2. küçük harf (lowercase)</option>
              <option value=""title_case"">3. Baş Harfler Büyük (Title Case)</option>
              <option value=""capitalize"">4. İlk Harf Büyük (Capitalize)</option>
              <option value=""sentence_case"">5. Cümle Düzeni (Sentence case)</option>
              <option value=""snake_case"">6. snake_case</option>
              <option value=""upper_snake_case"">7. UPPER_SNAKE_CASE</option>
              <option value=""kebab_case"">8. kebab-case</option>
              <option value=""camel_case"">9. camelCase</option>
              <option value=""pascal_case"">10. PascalCase</option>
              <option value=""dot_case"">11. dot.case</option>
              <option value=""alternating_case"">12. aLtErNaTiNg cAsE</option>
              <option value=""reverse_case"">13. tERS hARF (Reverse Case)</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Çalışma Kapsamı</label>
            <select data-prm-key=""project_scope"">
              <option value=""standard_4"" selected>4 Ana Kategori (Room/Sheet/View/TextNote)</option>
              <option value=""project_19"">19 Kategori Tam Proje Denetimi (CapitalizerProject)</option>
            </select>
          </div>
          <div class=""prm-sfield"">
            <label>Bul | Değiştir (Örn: Copy 1|)</label>
            <input type=""text"" data-prm-key=""find_replace"" placeholder=""Eski|Yeni"" oninput=""__prmCapTransformJs()"">
          </div>
          <div class=""prm-sfield"">
            <label>Canlı Önizleme Test Metni</label>
            <input type=""text"" id=""prmCapSampleInput"" value=""z-101 ıslak hacim & şaft detayı"" oninput=""__prmCapTransformJs()"">
          </div>
        </div>
        <div class=""prm-schecks"">
          <label><input type=""checkbox"" data-prm-key=""target_rooms"" checked> Mahal Adları (Rooms)</label>
          <label><input type=""checkbox"" data-prm-key=""target_sheets"" checked> Pafta Başlıkları (Sheets)</label>
          <label><input type=""checkbox"" data-prm-key=""target_views"" checked> Görünüş Adları (Views)</label>
          <label><input type=""checkbox"" data-prm-key=""target_textnotes"" checked> Metin Notları (TextNotes)</label>
          <label><input type=""checkbox"" data-prm-key=""turkish_locale"" checked onchange=""__prmCapTransformJs()""> Türkçe Karakter Duyarlı (i→İ, ı→I)</label>
          <label><input type=""checkbox"" data-prm-key=""trim_spaces"" checked onchange=""__prmCapTransformJs()""> Fazla Boşlukları Temizle</label>
        </div>
        <div style=""padding:8px 12px;border-radius:8px;background:var(--surface2);border:1px solid var(--line);font-size:12px;margin-bottom:8px;"">
          Canlı Çıktı Önizlemesi: <strong id=""prmCapSampleOutput"" style=""color:var(--accent);"">Z-101 ISLAK HACİM &amp; ŞAFT DETAYI</strong>
        </div>
        <div class=""prm-sactions"">
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.capitalizer', 'preview')"">${__prmDeckSvg.scan}Metinleri Denetle (Önizleme)</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.capitalizer', 'load_sample')"">${__prmDeckSvg.text}Modelden Örnek Yükle</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.capitalizer', 'open_project_audit')"">${__prmDeckSvg.plan}19-Kategori Proje Denetimi</button>
          <button class=""prm-sbtn"" onclick=""triggerVeltavexToolAction('solve.capitalizer', 'export_html')"">${__prmDeckSvg.exportDoc}HTML Rapor</button>
          <button class=""prm-sbtn primary"" onclick=""triggerVeltavexToolAction('solve.capitalizer', 'run')"">${__prmDeckSvg.text}Seçili Formatla Dönüştür (Tx)</button>
        </div>
      </div>`;
      break;
  }

  host.innerHTML = html;
  if (canonicalId === ""solve.capitalizer"") {
    window.__prmCapTransformJs();
  }
}";
    }
}
