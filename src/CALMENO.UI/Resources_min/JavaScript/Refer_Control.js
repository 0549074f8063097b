// CALMENO.UI Refer: the lookup field. Its hidden fields are <id>__hd__ID/Code/Name/Other/Path, its text box <id>__txtName.

// Opens the lookup page path in the PopRefer frame (__RDV, of the parent window when toParent), or else in a new
// window; the page hands the picked row back with R_ReturnValue(id, code, name).
function R_ShowWindow(id, path, isNotEnd, w, h, script, toParent, frameId) {
    var W = toParent ? window.parent : window, d = W.document, dv = d.getElementById("__RDV");
    var url = path + (document.getElementById(id + "__hd__Path").value == "1" ? "&" : "?") + "IsNotEnd=" + isNotEnd;
    if (!dv) {
        R_ShowWindow.src = [id, script];
        R_ShowWindow.w = window.open(url, "__RWin", "width=" + parseInt(w) + ",height=" + parseInt(h));
        return false;
    }
    var fr = d.getElementById("__RFR"), title = d.getElementById("__RTitle");
    d.getElementById("__RSRC").value = id;
    d.getElementById("__RSRC").setAttribute("f", toParent ? frameId : "");
    d.getElementById("__RJS").value = script;
    title.innerHTML = "正在加载，请稍候...";
    fr.style.width = fr.style.height = "100%";
    fr.onload = function () { if (fr.contentDocument && fr.contentDocument.title) title.innerHTML = fr.contentDocument.title; };
    fr.src = url;
    dv.style.width = w;
    dv.style.height = h;
    d.getElementById("__RBGDV").style.zIndex = 200;
    d.getElementById("__RBGDV").style.display = "block";
    dv.style.display = "block";
    dv.style.left = Math.max(0, (W.innerWidth - dv.offsetWidth) / 2 + W.scrollX) + "px";
    dv.style.top = Math.max(0, (W.innerHeight - dv.offsetHeight) / 2 + W.scrollY) + "px";
    return false;
}

// Called by the lookup page: writes the picked ID, code and name into the Refer that opened it, closes the
// lookup and runs the Refer's script.
function R_ReturnValue(idv, code, name) {
    var s = document.getElementById("__RSRC"), d = document, id, script;
    if (s && s.value) {
        id = s.value;
        script = document.getElementById("__RJS").value;
        if (s.getAttribute("f")) d = document.getElementById(s.getAttribute("f")).contentWindow.document;
    }
    else {
        id = R_ShowWindow.src[0];
        script = R_ShowWindow.src[1];
    }
    d.getElementById(id + "__hd__ID").value = idv;
    d.getElementById(id + "__hd__Code").value = code;
    d.getElementById(id + "__hd__Name").value = name;
    d.getElementById(id + "__txtName").value = name;
    if (s && s.value) { s.value = ""; R_CancelWindow("__R"); }
    else R_ShowWindow.w.close();
    if (script) d.defaultView.eval(script);
}

// On focus the text box shows the code, to be edited.
function Refer_GetCode(txtId, codeId) {
    document.getElementById(txtId).value = document.getElementById(codeId).value;
}

// On blur the typed code is looked up on the server (BLL.<cls>, answering "ID∨Code∨Name" or "" when not found).
function Refer_AjaxGetName(txtId, nameId, codeId, idId, otherId, cls, isNotEnd, script) {
    var t = document.getElementById(txtId), nm = document.getElementById(nameId), cd = document.getElementById(codeId), hid = document.getElementById(idId);
    if (t.value == cd.value) { t.value = nm.value; return; }
    if (t.value == "") { nm.value = cd.value = hid.value = ""; return; }
    CALMENO.UI.Refer.ReferAjaxGetName(t.value, document.getElementById(otherId).value, isNotEnd == "true", cls, function (r) {
        var v = (r.value || "").split("∨"), ok = v.length == 3;
        hid.value = ok ? v[0] : "";
        cd.value = ok ? v[1] : "";
        nm.value = t.value = ok ? v[2] : "";
        if (r.error) alert(r.error);
        if (ok && script) eval(script);
    });
}

// On blur (no code lookup): an emptied box clears the Refer and runs clearScript, other typing gets the name back.
function R_GNameNoSX(id, clearScript) {
    var t = document.getElementById(id + "__txtName");
    if (t.value == "") {
        document.getElementById(id + "__hd__ID").value = document.getElementById(id + "__hd__Code").value = "";
        document.getElementById(id + "__hd__Name").value = document.getElementById(id + "__hd__Other").value = "";
        if (clearScript) eval(clearScript);
    }
    else t.value = document.getElementById(id + "__hd__Name").value;
}

// Enter in the text box opens the lookup as a double click does.
function R_KeyDown(e, id) {
    if (e.keyCode != 13) return true;
    document.getElementById(id + "__txtName").ondblclick();
    return false;
}

// The edited box (a grid cell or a Refer) is lit while it has the focus and its text selected.
function R_Focus() {
    var t = window.event.target;
    t.style.backgroundColor = "#fffbe6";
    if (t.select) t.select();
}

function R_Blur() {
    window.event.target.style.backgroundColor = "";
}
