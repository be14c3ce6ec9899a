// Layout: once the session timeout the page was given (ViewBag.SessionTimeout, minutes) has
// passed, the user is logged off and sent to log in again. Not on the login pages.
$(function () {
    var body = $('body');
    var minutes = parseInt(body.attr('data-session-timeout'), 10);
    if (body.attr('data-is-login') !== 'true' && minutes > 0) {
        setTimeout(function () {
            window.location = Helpers.root() + 'Account/LogOff/true';
        }, minutes * 60000);
    }
});
