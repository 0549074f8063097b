// CALMENO.UI Table, input mode: up/down arrows move to the same column of the row above/below (down on the last
// row adds a row from the template row); Ctrl+Delete deletes the row (after fun, see T_TR_DC).
function KT_KeyUD(e, fun) {
    var t = e.target, k = e.keyCode;
    if (k == 46 && e.ctrlKey) { T_TR_DC(fun); return false; }
    if ((k != 38 && k != 40) || t.getAttribute("KeyboardUpDown") != "true") return true;
    var td = t.closest("td"), tr = td.parentNode, n = k == 38 ? tr.previousElementSibling : tr.nextElementSibling;
    if (k == 40 && (!n || n.querySelector("[title='汇总'],[title='平均']"))) {
        var pre = tr.id.replace(/__tr__\d+$/, ""), tb = tr.closest("table"), no = 2, d = document.createElement("tbody");
        for (var i = 0; i < tb.rows.length; i++) {
            var m = /__tr__(\d+)$/.exec(tb.rows[i].id);
            if (m && +m[1] > no) no = +m[1];
        }
        no++;
        d.innerHTML = document.getElementById(pre + "__tr__2").outerHTML.replace(/__(tr|td|I)__2(?=__|")/g, "__$1__" + no)
            .replace(/##1##/g, "true").replace(/##0##/g, "false");
        n = d.rows[0];
        n.style.display = "";
        tr.parentNode.insertBefore(n, tr.nextSibling);
        tb.setAttribute("TableRowCount", +tb.getAttribute("TableRowCount") + 1);
        T_Renumber(tb);
    }
    var c = n && n.id && n.cells[td.cellIndex] ? n.cells[td.cellIndex].querySelector("[KeyboardUpDown=true]") : null;
    if (c) c.focus();
    return false;
}
