// Shows the notifications a page queued: the pages' flush script (UiNotificationScriptBuilder) calls
// MoNotify.flush with items {type, message, title, duration}; each stays for its duration in milliseconds.
window.MoNotify = {
    flush: function (items) {
        var box = document.getElementById('mo-notify');
        if (!box) {
            box = document.createElement('div');
            box.id = 'mo-notify';
            document.body.appendChild(box);
        }
        items.forEach(function (item) {
            var note = document.createElement('div');
            note.className = 'mo-notify mo-notify-' + item.type;
            note.setAttribute('role', 'alert');
            note.textContent = (item.title ? item.title + ': ' : '') + item.message;
            box.appendChild(note);
            setTimeout(function () { box.removeChild(note); }, item.duration || 5000);
        });
    }
};
