// Stand-in for the Anthem.NET library: the browser half of the callbacks (see Manager.cs). A
// callback posts the page's form, with the Anthem_* fields, to the page's own address and applies
// the JSON reply: the new hidden state fields, the HTML of the updated controls, the scripts; then
// the caller's function gets the reply ({value, error, ...}).

function Anthem_InvokePageMethod(method, args, callBack) {
    Anthem_CallBack({ Anthem_Method: method, Anthem_Args: JSON.stringify(args || []) }, callBack);
}

function Anthem_InvokeControlMethod(id, method, args, callBack) {
    Anthem_CallBack({ Anthem_Control: id, Anthem_Method: method, Anthem_Args: JSON.stringify(args || []) }, callBack);
}

// Raises the postback event of the control target by callback (Manager.GetCallbackEventReference).
function Anthem_FireCallBackEvent(target, argument, causesValidation, validationGroup, postCallBack) {
    if (causesValidation && typeof (Page_ClientValidate) == 'function' && !Page_ClientValidate(validationGroup))
        return;
    Anthem_CallBack({ __EVENTTARGET: target, __EVENTARGUMENT: argument }, function (reply) {
        var f = postCallBack ? window.eval(postCallBack) : null;
        if (typeof (f) == 'function')
            f(reply);
    });
}

function Anthem_CallBack(fields, callBack) {
    var state = document.getElementById('__VIEWSTATE');
    var form = state && state.form ? state.form : document.forms[0];
    var data = new FormData(form);
    data.set('Anthem_CallBack', 'true');
    for (var name in fields)
        data.set(name, fields[name]);
    var url = form.action;
    var xhr = new XMLHttpRequest();
    xhr.open('POST', url, true);
    xhr.onreadystatechange = function () {
        if (xhr.readyState != 4)
            return;
        var reply = null;
        try {
            reply = JSON.parse(xhr.responseText);
        } catch (e) {
        }
        if (reply == null) {
            // the called code redirected (Response.Redirect): the browser follows
            if (xhr.status == 200 && xhr.responseURL && xhr.responseURL != url) {
                location.href = xhr.responseURL;
                return;
            }
            reply = { value: null, error: xhr.status + ' ' + xhr.statusText };
        } else {
            Anthem_Apply(form, reply);
        }
        if (callBack)
            callBack(reply);
    };
    xhr.send(data);
}

function Anthem_Apply(form, reply) {
    for (var name in reply.state) {
        var field = form.elements[name];
        if (!field) {
            field = document.createElement('input');
            field.type = 'hidden';
            field.name = field.id = name;
            form.appendChild(field);
        }
        field.value = reply.state[name];
    }
    for (var id in reply.controls) {
        var box = document.getElementById('anthem_' + id);
        if (box)
            box.innerHTML = reply.controls[id];
    }
    for (var i = 0; i < reply.scripts.length; i++)
        window.eval(reply.scripts[i]);
}

// AutoSuggestBox: typed text goes to the server a moment after the last key.
var Anthem_AutoSuggestTimer = null;

function Anthem_AutoSuggest(input, target) {
    document.getElementById(input.id + '_value').value = '';
    clearTimeout(Anthem_AutoSuggestTimer);
    Anthem_AutoSuggestTimer = setTimeout(function () { Anthem_FireCallBackEvent(target, '', false, '', null); }, 300);
}

function Anthem_AutoSuggestPick(item, id) {
    document.getElementById(id).value = item.getAttribute('data-text');
    document.getElementById(id + '_value').value = item.getAttribute('data-value');
    document.getElementById('anthem_' + id + '_list').innerHTML = '';
}
