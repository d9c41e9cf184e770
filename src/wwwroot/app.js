// Shared by login.html and index.html. Messages go to the back end through window.external
// (Photino's page API) and their replies are matched by id.
var pending = {};
var nextId = 1;

window.external.receiveMessage(function (text) {
    var reply = JSON.parse(text);
    var resolve = pending[reply.id];
    if (resolve) {
        delete pending[reply.id];
        resolve(reply);
    }
});

// Resolves with the whole reply: { id, action, isDemo, result }.
function send(action, data) {
    return new Promise(function (resolve) {
        var id = nextId++;
        pending[id] = resolve;
        window.external.sendMessage(JSON.stringify({ id: id, action: action, data: data || {} }));
    });
}

function succeeded(result) {
    return result.success === true || result.ok === true;
}

function element(tag, text, className) {
    var node = document.createElement(tag);
    if (text !== undefined) node.textContent = text;
    if (className) node.className = className;
    return node;
}

function table(rows) {
    if (!rows.length) return element('p', 'No rows.');
    var node = element('table');
    var columns = typeof rows[0] === 'object' && rows[0] !== null ? Object.keys(rows[0]) : null;
    var head = node.insertRow();
    (columns || ['value']).forEach(function (column) { head.appendChild(element('th', column)); });
    rows.forEach(function (row) {
        var line = node.insertRow();
        (columns ? columns.map(function (column) { return row[column]; }) : [row]).forEach(function (value) {
            line.insertCell().textContent = value !== null && typeof value === 'object' ? JSON.stringify(value) : value;
        });
    });
    return node;
}

// A result shows its message or error, an array as a table, anything else as indented JSON.
function show(output, result) {
    output.innerHTML = '';
    var text = result.error || result.message;
    if (text) output.appendChild(element('p', text, succeeded(result) ? 'ok' : 'error'));
    var rest = {};
    Object.keys(result).forEach(function (key) {
        if (['success', 'ok', 'error', 'message'].indexOf(key) < 0) rest[key] = result[key];
    });
    var keys = Object.keys(rest);
    if (keys.length === 1 && keys[0] === 'data' && Array.isArray(rest.data)) {
        output.appendChild(table(rest.data));
    } else if (keys.length) {
        output.appendChild(element('pre', JSON.stringify(keys.length === 1 ? rest[keys[0]] : rest, null, 2)));
    } else if (!text) {
        output.appendChild(element('p', 'Done.', 'ok'));
    }
}

// ---- Login page ----

function initLogin() {
    var status = document.getElementById('status');
    var byId = function (id) { return document.getElementById(id); };
    var say = function (result) { show(status, result); };
    var enter = function (reply) {
        if (succeeded(reply.result)) location.href = 'index.html';
        else say(reply.result);
    };

    function refresh() {
        send('auth.getAuthState').then(function (reply) {
            var state = reply.result.data;
            var entitlement = state.entitlement;
            byId('entitlement').textContent = 'Licence: ' + entitlement.status +
                (entitlement.daysRemaining !== null ? ', ' + entitlement.daysRemaining + ' days left' : '');
            byId('setup').hidden = state.hasSetup;
            byId('unlock').hidden = !state.hasSetup;
        });
    }

    byId('create').onclick = function () {
        send('auth.setupVault', { pin: byId('newPin').value }).then(function (reply) {
            if (!succeeded(reply.result)) return say(reply.result);
            byId('recoveryKey').textContent = reply.result.recoveryKey;
            byId('recovery').hidden = false;
            byId('create').disabled = true;
        });
    };
    byId('copy').onclick = function () {
        send('auth.copyToClipboard', { text: byId('recoveryKey').textContent }).then(function (reply) { say(reply.result); });
    };
    byId('continue').onclick = function () { location.href = 'index.html'; };
    byId('unlockPin').onclick = function () {
        send('auth.verifyPin', { pin: byId('pin').value }).then(function (reply) {
            enter(reply);
            var wait = reply.result.retryAfterMs;
            if (wait > 0) {
                byId('unlockPin').disabled = true;
                setTimeout(function () { byId('unlockPin').disabled = false; }, wait);
            }
        });
    };
    byId('unlockRecovery').onclick = function () {
        send('auth.unlockWithRecoveryKey', { recoveryKey: byId('recoveryInput').value }).then(enter);
    };
    byId('demo').onclick = function () { send('auth.openDemoWorkspace').then(enter); };
    byId('showRequest').onclick = function () {
        send('auth.getActivationRequest').then(function (reply) {
            byId('request').textContent = JSON.stringify(reply.result.data, null, 2);
        });
    };
    byId('activate').onclick = function () {
        send('auth.activateLicenseKey', { activationKey: byId('activationKey').value }).then(function (reply) {
            say(reply.result.success ? { success: true, message: 'Activated.' } : reply.result);
            refresh();
        });
    };
    refresh();
}

// ---- Main page ----

var dates = ['startDate:date', 'endDate:date'];

// Each screen is a list of forms: the action, its label and its fields as "name:type".
var screens = {
    Dashboard: [
        { action: 'reports.getDashboardData', label: 'Dashboard', fields: [], onOpen: true }
    ],
    Accounts: [
        { action: 'accounts.getAll', label: 'List accounts', fields: [] },
        { action: 'accounts.add', label: 'Add account', fields: ['accountName', 'balance:number', 'currency'] },
        { action: 'accounts.delete', label: 'Delete account', fields: ['accountName'] }
    ],
    Expenses: [
        { action: 'transactions.getAll', label: 'All expenses', fields: [] },
        { action: 'transactions.getForPeriodDates', label: 'Expenses between dates', fields: dates },
        { action: 'transactions.getForPeriodMonths', label: 'Expenses by months', fields: ['months:months'] },
        { action: 'transactions.add', label: 'Add expense', fields: ['date:date', 'amount:number', 'categoryName', 'accountName', 'description'] },
        { action: 'transactions.addRefund', label: 'Add refund', fields: ['date:date', 'amount:number', 'categoryName', 'accountName', 'description'] },
        { action: 'transactions.delete', label: 'Delete expense', fields: ['id:int'] },
        { action: 'descriptions.getSuggestions', label: 'Description suggestions', fields: ['context', 'query', 'categoryId:int', 'sourceId:int'] },
        { action: 'categories.getAll', label: 'List categories', fields: [] },
        { action: 'categories.add', label: 'Add category', fields: ['name'] },
        { action: 'categories.delete', label: 'Delete category', fields: ['name'] }
    ],
    Incomes: [
        { action: 'incomes.getForPeriodDates', label: 'Incomes between dates', fields: dates },
        { action: 'incomes.getForPeriodMonths', label: 'Incomes by months', fields: ['months:months'] },
        { action: 'incomes.add', label: 'Add income', fields: ['date:date', 'amount:number', 'sourceName', 'accountName', 'description'] },
        { action: 'incomes.delete', label: 'Delete income', fields: ['id:int'] },
        { action: 'incomeSources.getAll', label: 'List income sources', fields: [] },
        { action: 'incomeSources.add', label: 'Add income source', fields: ['name'] },
        { action: 'incomeSources.delete', label: 'Delete income source', fields: ['name'] }
    ],
    Transfers: [
        { action: 'transfers.transfer', label: 'Transfer', fields: ['date:date', 'fromAccount', 'toAccount', 'amount:number'] },
        { action: 'transfers.getTransfers', label: 'Transfers between dates', fields: dates },
        { action: 'transfers.exchange', label: 'Currency exchange', fields: ['date:date', 'fromAccount', 'toAccount', 'amount:number', 'conversionRate:number', 'operationType'] },
        { action: 'transfers.getCurrencyExchanges', label: 'Exchanges between dates', fields: dates },
        { action: 'transfers.delete', label: 'Delete the latest transfer or exchange', fields: ['id:int'] }
    ],
    Loans: [
        { action: 'loans.getAll', label: 'List loans', fields: [] },
        { action: 'loans.add', label: 'Add loan', fields: ['loanName', 'loanAmount:number', 'outstandingAmount:number', 'interestRate:number', 'currency', 'startDate:date', 'dueDate:date'] },
        { action: 'loans.delete', label: 'Delete loan', fields: ['id:int'] },
        { action: 'loans.importWithSchedule', label: 'Import loan with schedule', fields: ['loanName', 'loanAmount:number', 'outstandingAmount:number', 'interestRate:number', 'currency', 'startDate:date', 'dueDate:date', 'schedule:schedule'] },
        { action: 'loans.getSchedule', label: 'Loan schedule', fields: ['loanId:int'] },
        { action: 'loans.addSchedule', label: 'Add schedule payment', fields: ['loanId:int', 'dueDate:date', 'amountDue:number'] },
        { action: 'loans.deleteSchedule', label: 'Delete schedule payment', fields: ['id:int'] },
        { action: 'loans.getPayments', label: 'Loan payments', fields: ['loanId:int'] },
        { action: 'loans.addPayment', label: 'Add payment', fields: ['loanId:int', 'accountId:int', 'paymentAmount:number', 'paymentDate:date'] },
        { action: 'loans.deletePayment', label: 'Delete payment', fields: ['id:int'] }
    ],
    Budgets: [
        { action: 'budgets.getAll', label: 'List budgets', fields: [] },
        { action: 'budgets.getForPeriod', label: 'Budgets by months', fields: ['months:months'] },
        { action: 'budgets.create', label: 'Create budget', fields: ['month:int', 'year:int', 'description', 'currency'] },
        { action: 'budgets.delete', label: 'Delete budget', fields: ['id:int'] },
        { action: 'budgets.getIncomes', label: 'Planned incomes', fields: ['budgetId:int'] },
        { action: 'budgets.addPlannedIncome', label: 'Add planned income', fields: ['budgetId:int', 'incomeSourceName', 'amount:number'] },
        { action: 'budgets.deletePlannedIncome', label: 'Delete planned income', fields: ['id:int'] },
        { action: 'budgets.getExpenses', label: 'Planned expenses', fields: ['budgetId:int'] },
        { action: 'budgets.addPlannedExpense', label: 'Add planned expense', fields: ['budgetId:int', 'expenseCategory', 'amount:number'] },
        { action: 'budgets.deletePlannedExpense', label: 'Delete planned expense', fields: ['id:int'] }
    ],
    Recurring: [
        { action: 'recurring.getAll', label: 'List recurring payments', fields: [] },
        { action: 'recurring.add', label: 'Add recurring payment', fields: ['name', 'amount:number', 'currency', 'dueDay:int', 'recurrence', 'type', 'startDate:date', 'endDate:date', 'accountName', 'categoryName', 'notes:textarea'] },
        { action: 'recurring.delete', label: 'Delete recurring payment', fields: ['id:int'] },
        { action: 'recurring.getDue', label: 'Due today', fields: [] },
        { action: 'recurring.getUpcoming3Days', label: 'Due in the next three days', fields: [] }
    ],
    Reports: [
        { action: 'reports.compareBudgetVsFact', label: 'Budget vs fact', fields: ['year:int'] },
        { action: 'reports.getDynamicReportData', label: 'Dynamic report', fields: ['year:int'] },
        { action: 'reports.getAccountTurnover', label: 'Account turnover', fields: dates },
        { action: 'reports.getAccountStatement', label: 'Account statement', fields: ['accountId:int'].concat(dates) },
        { action: 'reports.getInteraccountTurnover', label: 'Interaccount turnover', fields: ['accountId:int'].concat(dates) },
        { action: 'reports.getDueLoanPayments', label: 'Loan payments due today', fields: [] },
        { action: 'reports.getUpcoming3DaysLoanPayments', label: 'Loan payments in the next three days', fields: [] }
    ],
    Settings: [
        { action: 'currencies.getAll', label: 'List currencies', fields: [] },
        { action: 'currencies.add', label: 'Add currency', fields: ['code', 'name'] },
        { action: 'currencies.delete', label: 'Delete currency', fields: ['code'] },
        { action: 'settings.getAll', label: 'All settings', fields: [] },
        { action: 'settings.get', label: 'Get setting', fields: ['key'] },
        { action: 'settings.set', label: 'Set setting', fields: ['key', 'value'] },
        { action: 'auth.changePin', label: 'Change PIN', fields: ['oldPin:password', 'newPin:password'] },
        { action: 'auth.resetPin', label: 'Reset PIN (after unlocking with the recovery key)', fields: ['newPin:password'] },
        { action: 'auth.exportRawDbKey', label: 'Export the raw database key', fields: ['pin:password'] },
        { action: 'auth.exportDatabaseInfo', label: 'Database info', fields: [] },
        { action: 'auth.createBackup', label: 'Create backup', fields: [] },
        { action: 'auth.restoreBackup', label: 'Restore backup (type RESTORE)', fields: ['packagePath', 'confirmation'], thenLogin: true },
        { action: 'auth.resetDatabase', label: 'Reset the personal database (type RESET)', fields: ['confirmation'], thenLogin: true },
        { action: 'auth.resetDemoWorkspace', label: 'Reset the demo', fields: [] },
        { action: 'auth.getEntitlementState', label: 'Trial and licence', fields: [] },
        { action: 'auth.getActivationRequest', label: 'Activation request', fields: [] },
        { action: 'auth.activateLicenseKey', label: 'Activate licence', fields: ['activationKey:textarea'] }
    ]
};

// "2026-05 2026-04" becomes [{ month: 5, year: 2026 }, { month: 4, year: 2026 }].
function parseMonths(text) {
    return text.split(/\s+/).filter(Boolean).map(function (item) {
        var parts = item.split('-');
        return { month: parseInt(parts[1], 10), year: parseInt(parts[0], 10) };
    });
}

// Lines "yyyy-MM-dd amount" become [{ rowNumber, dueDate, amountDue }].
function parseSchedule(text) {
    return text.split('\n').map(function (line) { return line.trim(); }).filter(Boolean).map(function (line, index) {
        var parts = line.split(/\s+/);
        return { rowNumber: index + 1, dueDate: parts[0], amountDue: parseFloat(parts[1]) };
    });
}

function buildForm(spec) {
    var form = element('form');
    form.appendChild(element('h3', spec.label));
    var inputs = spec.fields.map(function (field) {
        var parts = field.split(':');
        var type = parts[1] || 'text';
        var input = element(type === 'textarea' || type === 'schedule' ? 'textarea' : 'input');
        if (input.tagName === 'INPUT') input.type = type === 'int' || type === 'number' ? 'number' : type === 'months' ? 'text' : type;
        if (type === 'number') input.step = 'any';
        input.placeholder = parts[0] + (type === 'months' ? ' (2026-05 2026-04)' : type === 'schedule' ? ' (lines: yyyy-MM-dd amount)' : '');
        input.title = parts[0];
        input.dataset.name = parts[0];
        input.dataset.type = type;
        form.appendChild(input);
        form.appendChild(document.createTextNode(' '));
        return input;
    });
    form.appendChild(element('button', spec.fields.length ? 'Send' : 'Show'));
    var output = element('div');
    form.appendChild(output);
    form.onsubmit = function (event) {
        event.preventDefault();
        var data = {};
        inputs.forEach(function (input) {
            var value = input.value.trim();
            if (value === '') return;
            var type = input.dataset.type;
            data[input.dataset.name] = type === 'int' ? parseInt(value, 10)
                : type === 'number' ? parseFloat(value)
                : type === 'months' ? parseMonths(value)
                : type === 'schedule' ? parseSchedule(value)
                : value;
        });
        send(spec.action, data).then(function (reply) {
            showProfile(reply.isDemo);
            if (spec.thenLogin && succeeded(reply.result)) location.href = 'login.html';
            else show(output, reply.result);
        });
    };
    return form;
}

function showProfile(isDemo) {
    document.getElementById('profile').textContent = isDemo ? 'Demo' : 'Personal';
    document.getElementById('backToPersonal').hidden = !isDemo;
}

function openScreen(name) {
    var screen = document.getElementById('screen');
    screen.innerHTML = '';
    screen.appendChild(element('h2', name));
    Array.prototype.forEach.call(document.querySelectorAll('nav button'), function (button) {
        button.className = button.textContent === name ? 'active' : '';
    });
    screens[name].forEach(function (spec) {
        var form = buildForm(spec);
        screen.appendChild(form);
        if (spec.onOpen) form.requestSubmit();
    });
}

function initIndex() {
    var toLogin = function () { location.href = 'login.html'; };
    document.getElementById('lock').onclick = function () { send('auth.lock').then(toLogin); };
    document.getElementById('backToPersonal').onclick = function () { send('auth.returnToPersonalWorkspace').then(toLogin); };
    Object.keys(screens).forEach(function (name) {
        var button = element('button', name);
        button.onclick = function () { openScreen(name); };
        document.getElementById('nav').appendChild(button);
    });
    send('auth.getAuthState').then(function (reply) {
        if (!reply.result.data.isUnlocked) return toLogin();
        showProfile(reply.isDemo);
        openScreen('Dashboard');
    });
}

if (document.body.id === 'login') initLogin();
else initIndex();
