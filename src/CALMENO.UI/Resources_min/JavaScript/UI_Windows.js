// CALMENO.UI Windows: element wid shown as a popup over a backdrop (<wid>BGDV), dragged by its drag control, closed.
function Windows_Show(wid) {
    var w = document.getElementById(wid), bg = document.getElementById(wid + "BGDV");
    if (bg) { bg.style.zIndex = 200; bg.style.display = "block"; }
    w.style.position = "absolute";
    w.style.zIndex = 201;
    w.style.display = "block";
}

function Windows_Close(wid) {
    var bg = document.getElementById(wid + "BGDV");
    if (bg) bg.style.display = "none";
    document.getElementById(wid).style.display = "none";
}

function Windows_StartDrag(el, wid) {
    var e = window.event, w = document.getElementById(wid);
    el.dx = e.clientX - w.offsetLeft;
    el.dy = e.clientY - w.offsetTop;
    el.drag = true;
}

function Windows_Drag(el, wid) {
    var e = window.event, w = document.getElementById(wid);
    if (!el.drag) return;
    w.style.left = e.clientX - el.dx + "px";
    w.style.top = e.clientY - el.dy + "px";
}

function Windows_StopDrag(el) {
    el.drag = false;
}
