// CALMENO.UI Table: paging, sorting, row selection and check boxes of the grid (functions the rendered markup calls).

// Loads page iPage of the list from the server cache (sorted by the table's SortField, or by sort when given).
function T_LoadPage(id, iPage, sort) {
    var tb = document.getElementById(id + "__tbIS"), cid = tb.getAttribute("CacheID");
    if (sort == null) sort = tb.getAttribute("SortField");
    var fill = function (r) {
        var d = T_AjaxHTML(r), pg = document.getElementById(id + "__Pgdiv");
        if (!d) return;
        var t = d.getElementsByTagName("table")[0], v = r.value;
        t.id = id + "__tbIS";
        t.setAttribute("CacheID", cid);
        tb.parentNode.replaceChild(t, tb);
        if (pg && d.children[1]) pg.innerHTML = d.children[1].innerHTML;
        document.getElementById(id + "__coh").innerHTML = v[4];
        if (v[3]) eval(v[3]);
    };
    if (sort) CALMENO.UI.Table.GetHTMLSortForAjax(cid, iPage, sort, fill);
    else CALMENO.UI.Table.GetHTMLForAjax(cid, iPage, fill);
    return false;
}

// The HTML of a GetHTMLForAjax / GetHTMLSortForAjax answer in a detached div, or null after alerting its error.
function T_AjaxHTML(r) {
    var v = r.value || [];
    if (r.error || v[1]) { alert(r.error || v[1]); return null; }
    var d = document.createElement("div");
    d.innerHTML = v[0].split("$$Error$$")[0];
    return d;
}

// Sorts the list by field on the server: ascending, or descending when it is already sorted ascending by it.
function T_LoadSort(id, field, iPage) {
    var cur = document.getElementById(id + "__tbIS").getAttribute("SortField");
    return T_LoadPage(id, iPage, cur == field || cur == field + " asc" ? field + " desc" : field);
}

// Sorts the input rows by column col in the browser (the sum row stays last); a second click reverses.
function T_LoadSort_Client(id, col) {
    var tb = document.getElementById(id + "__tbIS"), rows = [], end = null, desc = tb.getAttribute("SortField") == col;
    for (var i = 0; i < tb.rows.length; i++) {
        var r = tb.rows[i];
        if (r.querySelector("[title='汇总'],[title='平均']")) end = r;
        else if (r.id && r.id != id + "__tr__1") rows.push(r);
    }
    var val = function (r) {
        var c = r.cells[col], e = c.querySelector("input:not([type=hidden]),select");
        var s = e ? (e.type == "checkbox" ? (e.checked ? "1" : "0") : e.value) : c.textContent;
        return s !== "" && !isNaN(s) ? +s : s;
    };
    rows.sort(function (a, b) {
        var x = val(a), y = val(b), n = x < y ? -1 : x > y ? 1 : 0;
        return desc ? -n : n;
    });
    for (var j = 0; j < rows.length; j++) rows[j].parentNode.insertBefore(rows[j], end);
    tb.setAttribute("SortField", desc ? col + " desc" : col);
    return false;
}

// Checks or clears the check box of column col in every row.
function T_SelectAll(tb, col, checked, onchange) {
    for (var i = 0; i < tb.rows.length; i++) {
        var c = tb.rows[i].cells[col], cb = c && c.tagName == "TD" ? c.querySelector("input[type=checkbox]") : null;
        if (!cb || cb.disabled || cb.checked == checked) continue;
        cb.checked = checked;
        T_SetBgColor(tb, cb.id, "");
        if (onchange) new Function(onchange).call(cb);
    }
}

// Colours the row of a checked box (color, or a light yellow), and gives it back its own colour when cleared.
function T_SetBgColor(tb, cbId, color) {
    var cb = document.getElementById(cbId), tr = cb.closest("tr");
    tr.style.backgroundColor = cb.checked ? (color || "#fff3c4") : (tr.getAttribute("bc") || "");
}

// Input mode: a click in a row selects it.
function T_ClickCellForInput() {
    var tr = window.event.currentTarget, tb = tr.closest("table");
    T_C_R(tb.id.replace(/__tbIS$/, ""), tr, 1, "", false);
}

// Input mode: the row under the mouse is lit and shows its delete mark instead of its number.
function T_TR_MOver(tr) {
    if (tr.closest("table").sr != tr) tr.style.backgroundColor = "#eef3fb";
    var c = tr.cells[0].getElementsByTagName("input");
    if (c.length == 2) { c[0].style.display = "none"; c[1].style.display = ""; }
}

function T_TR_MOut(tr) {
    if (tr.closest("table").sr != tr) tr.style.backgroundColor = tr.getAttribute("bc") || "";
    var c = tr.cells[0].getElementsByTagName("input");
    if (c.length == 2) { c[0].style.display = ""; c[1].style.display = "none"; }
}

// Selects row tr of table id (the previous one gets its colour back) and runs fun when run is true.
function T_C_R(id, tr, type, fun, run) {
    var tb = document.getElementById(id + "__tbIS");
    if (tb.sr && tb.sr != tr) tb.sr.style.backgroundColor = tb.sr.getAttribute("bc") || "";
    tb.sr = tr;
    tr.style.backgroundColor = "#c5d9f1";
    if (run && fun) eval(fun);
}

// Deletes the row of the clicked delete mark (or focused cell); fun runs first and cancels by returning false.
function T_TR_DC(fun) {
    var tr = window.event.target.closest("tr");
    window.event.stopPropagation();
    if (fun && eval(fun) === false) return;
    var tb = tr.closest("table");
    tr.parentNode.removeChild(tr);
    tb.setAttribute("TableRowCount", tb.getAttribute("TableRowCount") - 1);
    T_Renumber(tb);
}

// Input mode: the row numbers (first input of each row) count 1, 2, ... again after a row was added or deleted.
function T_Renumber(tb) {
    for (var i = 0, no = 0; i < tb.rows.length; i++) {
        var c = tb.rows[i].cells[0] && tb.rows[i].cells[0].querySelector("input");
        if (c) c.value = ++no;
    }
}

// Asyn mode: scrolled to the bottom, the next page's rows are fetched and appended.
function T_OnScroll(id) {
    var co = document.getElementById(id + "__co"), tb = document.getElementById(id + "__tbIS");
    if (tb.getAttribute("NextNeedGet") != "true" || co.scrollTop + co.clientHeight < co.scrollHeight - 20) return;
    tb.setAttribute("NextNeedGet", "false");
    var iPage = +tb.getAttribute("PageIndex") + 1;
    CALMENO.UI.Table.GetHTMLForAjax(tb.getAttribute("CacheID"), iPage, function (r) {
        var d = T_AjaxHTML(r);
        if (!d) return;
        var t = d.getElementsByTagName("table")[0];
        while (t.rows.length > 2) tb.rows[0].parentNode.appendChild(t.rows[2]);
        tb.setAttribute("PageIndex", iPage);
        tb.setAttribute("NextNeedGet", t.getAttribute("NextNeedGet"));
    });
}

// List modes: up/down arrows move the selected row, Enter runs the double-click function.
function T_OnKeyDown(tb, dblFun, rowClick) {
    var k = window.event.keyCode, tr = tb.sr;
    if (k == 13) { T_OnDblClick(dblFun); return false; }
    if (k != 38 && k != 40) return true;
    var n = !tr ? tb.rows[2] : k == 38 ? tr.previousElementSibling : tr.nextElementSibling;
    if (n && n.rowIndex >= 2) {
        T_C_R(tb.id.replace(/__tbIS$/, ""), n, 2, "", false);
        n.scrollIntoView({ block: "nearest" });
    }
    return false;
}

// After an arrow key moved the selection, the row's client click runs.
function T_OnKeyUp(id, rowClick) {
    var k = window.event.keyCode;
    if ((k == 38 || k == 40) && rowClick) eval(rowClick);
}

function T_OnDblClick(fun) {
    if (fun) eval(fun);
}

// Keeps the grid's cache entry on the server alive while the page is open.
function T_UpdateCacheTime(cacheId) {
    setInterval(function () { CALMENO.Utility.DataCache.UpdateCacheTime(cacheId, function () { }); }, 300000);
}

// Context menu: element menu shown at the mouse on a row from index i on, hidden on the next click.
function CM_Show(menu, i, tb) {
    var e = window.event, tr = e.target.closest("tr"), m = document.getElementById(menu);
    if (!m || !tr || tr.rowIndex < i) return;
    m.style.position = "absolute";
    m.style.left = e.pageX + "px";
    m.style.top = e.pageY + "px";
    m.style.display = "block";
}

function CM_Hide(menu) {
    var m = document.getElementById(menu);
    if (m) m.style.display = "none";
}
