// CALMENO.UI Table: the column header follows the grid's horizontal scroll.
function T_OnScroll_Head(id) {
    document.getElementById(id + "__coh").scrollLeft = document.getElementById(id + "__co").scrollLeft;
}
