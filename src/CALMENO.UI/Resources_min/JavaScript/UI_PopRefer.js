// CALMENO.UI PopRefer: the lookup frame <pid>DV is dragged by its title and closed with its backdrop.
function PopRefer_StartDrag(e, pid) {
    var dv = document.getElementById(pid + "DV");
    dv.dx = e.clientX - dv.offsetLeft;
    dv.dy = e.clientY - dv.offsetTop;
    dv.drag = true;
}

function PopRefer_Drag(e, pid) {
    var dv = document.getElementById(pid + "DV");
    if (!dv.drag) return;
    dv.style.left = e.clientX - dv.dx + "px";
    dv.style.top = e.clientY - dv.dy + "px";
}

function PopRefer_StopDrag(e, pid) {
    document.getElementById(pid + "DV").drag = false;
}

function R_CancelWindow(pid) {
    document.getElementById(pid + "DV").style.display = "none";
    document.getElementById(pid + "BGDV").style.display = "none";
    document.getElementById(pid + "FR").src = "about:blank";
}
