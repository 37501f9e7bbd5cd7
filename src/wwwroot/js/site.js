// Posts to an action that answers a ResultModel ({isSuccess, message, data}) and shows its message.
// body: a form, a plain object (sent form-encoded), or with json set an object sent as JSON.
async function postResult(url, body, json) {
    const response = await fetch(url, json
        ? { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(body) }
        : { method: 'POST', body: body instanceof HTMLFormElement ? new FormData(body) : new URLSearchParams(body) });
    const result = await response.json();
    showMessage(result.isSuccess, result.message);
    return result;
}

function showMessage(isSuccess, text) {
    const msg = document.getElementById('msg');
    msg.className = isSuccess ? 'ok' : 'error';
    msg.textContent = text;
}

// After a successful change the page is reloaded to show it, and the message is carried over.
function reloadWith(result) {
    if (!result.isSuccess) return;
    sessionStorage.setItem('msg', result.message);
    location.reload();
}

const carriedMessage = sessionStorage.getItem('msg');
if (carriedMessage) {
    sessionStorage.removeItem('msg');
    showMessage(true, carriedMessage);
}
